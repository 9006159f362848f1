namespace Prirador.Sharepoint.Activities
{
    partial class FormatNumber 
    {
        #region Designer generated code
        
        private void InitializeComponent()
        {
            this.Name = "FormatNumber";
        }

        #endregion


        /// <summary>
        /// Current SharePoint Site
        /// </summary>
        public static readonly System.Workflow.ComponentModel.DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(FormatNumber));
        [System.ComponentModel.Description("Current SharePoint Site")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(FormatNumber.__ContextProperty)));
            }
            set
            {
                base.SetValue(FormatNumber.__ContextProperty, value);
            }
        }

        
        /// <summary>
        /// Number Format
        /// </summary>
        public static readonly System.Workflow.ComponentModel.DependencyProperty NumberFormatProperty = System.Workflow.ComponentModel.DependencyProperty.Register("NumberFormat", typeof(System.Int32), typeof(FormatNumber));
        [System.ComponentModel.Description("Number Format")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public System.Int32 NumberFormat
        {
            get
            {
                return ((System.Int32)(base.GetValue(FormatNumber.NumberFormatProperty)));
            }
            set
            {
                base.SetValue(FormatNumber.NumberFormatProperty, value);
            }
        }

        /// <summary>
        /// Value
        /// </summary>
        public static readonly System.Workflow.ComponentModel.DependencyProperty ValueProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Value", typeof(System.Double), typeof(FormatNumber));
        [System.ComponentModel.Description("Value")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public System.Double Value
        {
            get
            {
                return ((System.Double)(base.GetValue(FormatNumber.ValueProperty)));
            }
            set
            {
                base.SetValue(FormatNumber.ValueProperty, value);
            }
        }

        /// <summary>
        /// Format Text
        /// </summary>
        public static readonly System.Workflow.ComponentModel.DependencyProperty FormatTextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("FormatText", typeof(System.String), typeof(FormatNumber), new System.Workflow.ComponentModel.PropertyMetadata(string.Empty));
        [System.ComponentModel.Description("Format Text")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public System.String FormatText
        {
            get
            {
                return ((System.String)(base.GetValue(FormatNumber.FormatTextProperty)));
            }
            set
            {
                base.SetValue(FormatNumber.FormatTextProperty, value);
            }
        }

        /// <summary>
        /// Output Text
        /// </summary>
        public static readonly System.Workflow.ComponentModel.DependencyProperty OutputTextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("OutputText", typeof(System.String), typeof(FormatNumber));
        [System.ComponentModel.Description("Output Text")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        [System.Workflow.ComponentModel.Compiler.ValidationOption(System.Workflow.ComponentModel.Compiler.ValidationOption.Required)]
        public System.String OutputText
        {
            get
            {
                return ((System.String)(base.GetValue(FormatNumber.OutputTextProperty)));
            }
            set
            {
                base.SetValue(FormatNumber.OutputTextProperty, value);
            }
        }


    }
}
