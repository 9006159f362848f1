namespace Prirador.Sharepoint.Activities
{
    partial class GetArrayItem 
    {
        #region Designer generated code
        
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Name = "GetArrayItem";
        }

        #endregion

        public static readonly System.Workflow.ComponentModel.DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(GetArrayItem));

		[System.ComponentModel.Description("Current SharePoint Site")]
		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
		
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
		{
			get
			{
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(GetArrayItem.__ContextProperty)));
			}
			set
			{
                base.SetValue(GetArrayItem.__ContextProperty, value);
			}
		}

        public static readonly System.Workflow.ComponentModel.DependencyProperty ArrayProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Array", typeof(System.Collections.ArrayList), typeof(GetArrayItem));

        [System.ComponentModel.Description("The output result")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public System.Collections.ArrayList Array
        {
            get
            {
                return ((System.Collections.ArrayList)(base.GetValue(GetArrayItem.ArrayProperty)));
            }
            set
            {
                base.SetValue(GetArrayItem.ArrayProperty, value);
            }
        }
        
        public static readonly System.Workflow.ComponentModel.DependencyProperty IndexProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Index", typeof(System.Int32), typeof(GetArrayItem), new System.Workflow.ComponentModel.PropertyMetadata(System.Workflow.ComponentModel.DependencyPropertyOptions.Default));

        [System.ComponentModel.Description("The zero-based index at which value should be inserted")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public System.Int32 Index
        {
            get
            {
                return ((System.Int32)(base.GetValue(GetArrayItem.IndexProperty)));
            }
            set
            {
                base.SetValue(GetArrayItem.IndexProperty, value);
            }
        }

        public static readonly System.Workflow.ComponentModel.DependencyProperty OutputValueProperty = System.Workflow.ComponentModel.DependencyProperty.Register("OutputValue", typeof(object), typeof(GetArrayItem));

        [System.ComponentModel.Description("The Object to be added to the end of the ArrayList. ")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public object OutputValue
        {
            get
            {
                return ((object)(base.GetValue(GetArrayItem.OutputValueProperty)));
            }
            set
            {
                base.SetValue(GetArrayItem.OutputValueProperty, value);
            }
        }
    }
}
