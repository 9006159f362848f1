namespace Prirador.Sharepoint.Activities
{
    partial class GetADGroupsWhereMemberOf 
    {
        #region Designer generated code
        
        private void InitializeComponent()
        {
            this.Name = "GetADGroupsWhereMemberOf";
        }

        #endregion


        /// <summary>
        /// Current SharePoint Site
        /// </summary>
        public static readonly System.Workflow.ComponentModel.DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(GetADGroupsWhereMemberOf));
        [System.ComponentModel.Description("Current SharePoint Site")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(GetADGroupsWhereMemberOf.__ContextProperty)));
            }
            set
            {
                base.SetValue(GetADGroupsWhereMemberOf.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Domain
        /// </summary>
        public static readonly System.Workflow.ComponentModel.DependencyProperty DomainProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Domain", typeof(System.String), typeof(GetADGroupsWhereMemberOf));
        [System.ComponentModel.Description("Domain")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public System.String Domain
        {
            get
            {
                return ((System.String)(base.GetValue(GetADGroupsWhereMemberOf.DomainProperty)));
            }
            set
            {
                base.SetValue(GetADGroupsWhereMemberOf.DomainProperty, value);
            }
        }

        /// <summary>
        /// User Name
        /// </summary>
        public static readonly System.Workflow.ComponentModel.DependencyProperty UserNameProperty = System.Workflow.ComponentModel.DependencyProperty.Register("UserName", typeof(System.String), typeof(GetADGroupsWhereMemberOf));
        [System.ComponentModel.Description("User Name")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public System.String UserName
        {
            get
            {
                return ((System.String)(base.GetValue(GetADGroupsWhereMemberOf.UserNameProperty)));
            }
            set
            {
                base.SetValue(GetADGroupsWhereMemberOf.UserNameProperty, value);
            }
        }


        /// <summary>
        /// Resolve Group Name
        /// </summary>
        public static readonly System.Workflow.ComponentModel.DependencyProperty GroupNameStyleProperty = System.Workflow.ComponentModel.DependencyProperty.Register("GroupNameStyle", typeof(System.Int32), typeof(GetADGroupsWhereMemberOf), new System.Workflow.ComponentModel.PropertyMetadata(System.Workflow.ComponentModel.DependencyPropertyOptions.Default));
        [System.ComponentModel.Description("Resolve Group Name")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public System.Int32 GroupNameStyle
        {
            get
            {
                return ((System.Int32)(base.GetValue(GetADGroupsWhereMemberOf.GroupNameStyleProperty)));
            }
            set
            {
                base.SetValue(GetADGroupsWhereMemberOf.GroupNameStyleProperty, value);
            }
        }

        /// <summary>
        /// Output Text
        /// </summary>
        public static readonly System.Workflow.ComponentModel.DependencyProperty OutputResultProperty = System.Workflow.ComponentModel.DependencyProperty.Register("OutputResult", typeof(System.Collections.ArrayList), typeof(GetADGroupsWhereMemberOf));
        [System.ComponentModel.Description("Output Text")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public System.Collections.ArrayList OutputResult
        {
            get
            {
                return ((System.Collections.ArrayList)(base.GetValue(GetADGroupsWhereMemberOf.OutputResultProperty)));
            }
            set
            {
                base.SetValue(GetADGroupsWhereMemberOf.OutputResultProperty, value);
            }
        }

        public static readonly System.Workflow.ComponentModel.DependencyProperty FilterProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Filter", typeof(System.String), typeof(GetADGroupsWhereMemberOf));
        [System.ComponentModel.Description("Filter")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public System.String Filter
        {
            get
            {
                return ((System.String)(base.GetValue(GetADGroupsWhereMemberOf.FilterProperty)));
            }
            set
            {
                base.SetValue(GetADGroupsWhereMemberOf.FilterProperty, value);
            }
        }

    }
}
