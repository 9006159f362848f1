namespace Prirador.Sharepoint.Activities
{
    partial class GetCurrentListItemUrl 
    {
        #region Designer generated code
        
        private void InitializeComponent()
        {
            this.Name = "GetCurrentListItemUrl";
        }

        #endregion

        public static readonly System.Workflow.ComponentModel.DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(GetCurrentListItemUrl));

		[System.ComponentModel.Description("Current SharePoint Site")]
		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
		
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
		{
			get
			{
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(GetCurrentListItemUrl.__ContextProperty)));
			}
			set
			{
                base.SetValue(GetCurrentListItemUrl.__ContextProperty, value);
			}
		}

        public static readonly System.Workflow.ComponentModel.DependencyProperty ListIdProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ListId", typeof(string), typeof(GetCurrentListItemUrl));

        [System.ComponentModel.Description("ID of the list we are working with")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public string ListId
        {
            get
            {
                return ((string)(base.GetValue(GetCurrentListItemUrl.ListIdProperty)));
            }
            set
            {
                base.SetValue(GetCurrentListItemUrl.ListIdProperty, value);
            }
        }

        public static readonly System.Workflow.ComponentModel.DependencyProperty ListItemProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ListItem", typeof(int), typeof(GetCurrentListItemUrl));

        [System.ComponentModel.Description("ID of the list item we are working with")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public int ListItem
        {
            get
            {
                return ((int)(base.GetValue(GetCurrentListItemUrl.ListItemProperty)));
            }
            set
            {
                base.SetValue(GetCurrentListItemUrl.ListItemProperty, value);
            }
        }

        public static readonly System.Workflow.ComponentModel.DependencyProperty UrlModeProperty = System.Workflow.ComponentModel.DependencyProperty.Register("UrlMode", typeof(int), typeof(GetCurrentListItemUrl), new System.Workflow.ComponentModel.PropertyMetadata(0));

        [System.ComponentModel.Description("ID of the list item we are working with")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public int UrlMode
        {
            get
            {
                return ((int)(base.GetValue(GetCurrentListItemUrl.UrlModeProperty)));
            }
            set
            {
                base.SetValue(GetCurrentListItemUrl.UrlModeProperty, value);
            }
        }

        public static readonly System.Workflow.ComponentModel.DependencyProperty OutputTextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("OutputText", typeof(string), typeof(GetCurrentListItemUrl));

        [System.ComponentModel.Description("Output Text")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public string OutputText
        {
            get
            {
                return ((string)(base.GetValue(GetCurrentListItemUrl.OutputTextProperty)));
            }
            set
            {
                base.SetValue(GetCurrentListItemUrl.OutputTextProperty, value);
            }
        }
    }
}
