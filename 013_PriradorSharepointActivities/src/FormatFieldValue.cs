/*
 * Workflow activity that reads one field of a SharePoint list item and writes it to OutputText,
 * formatted with a .NET format string. Execute checks the license and rejects a null FieldName. It
 * then runs executeIt with elevated privileges while the execution context is stored on the
 * instance. executeIt opens the site through SetUserToken.OpenSiteAsUser, finds the list by the
 * GUID in __ListId and the item by __ListItem, and wraps FormatText into a composite format
 * placeholder. Both SPSite and SPWeb are disposed by the nested using blocks.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using ZaltaVex.Licensing.v3;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Windows.Forms;
using System.Xml.Serialization;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;

namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public partial class FormatFieldValue : BaseSharepointActivity
	{
		#region Dependency Properties
        /// <summary>
        /// Used at design-time to specify the current SharePoint site context being used 
        /// by the workflow.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(FormatFieldValue)); 
		/// <summary>
		/// Workflow context; executeIt passes its Web both as the first argument and, through Url,
		/// as the address when opening the site.
		/// </summary>
		[ValidationOption(ValidationOption.Required)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ( ( WorkflowContext )( base.GetValue( FormatFieldValue.__ContextProperty ) ) );
            }
            set
            {
                base.SetValue( FormatFieldValue.__ContextProperty, value );
            }
        }		
				
        /// <summary>
        /// Held as a string and parsed with new Guid in executeIt, so it must be a GUID in a form
        /// Guid accepts or a FormatException is thrown.
        /// </summary>
        public static readonly DependencyProperty __ListIdProperty = DependencyProperty.Register("__ListId", typeof(System.String), typeof(Prirador.Sharepoint.Activities.FormatFieldValue));
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list we are working with")]
        public System.String __ListId
        {
            get
            {
                return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.FormatFieldValue.__ListIdProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.FormatFieldValue.__ListIdProperty, value);
            }
        }
				
        /// <summary>
        /// Numeric item ID passed to SPList.GetItemById.
        /// </summary>
        public static readonly DependencyProperty __ListItemProperty = DependencyProperty.Register("__ListItem", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.FormatFieldValue));
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list item we are working with")]
        public System.Int32 __ListItem
        {
            get
            {
                return ((System.Int32)(base.GetValue(Prirador.Sharepoint.Activities.FormatFieldValue.__ListItemProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.FormatFieldValue.__ListItemProperty, value);
            }
        }
				
        /// <summary>
        /// Name used to index the SPListItem; a null value is rejected in Execute before any
        /// SharePoint call.
        /// </summary>
        public static readonly DependencyProperty FieldNameProperty = DependencyProperty.Register("FieldName", typeof(System.Object), typeof(Prirador.Sharepoint.Activities.FormatFieldValue));
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Property Value")]
        public System.String FieldName
        {
            get
            {
                return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.FormatFieldValue.FieldNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.FormatFieldValue.FieldNameProperty, value);
            }
        }
				
        /// <summary>
        /// Text placed after the colon of {0:...}; it must not contain braces of its own, since
        /// they would become part of the composite format string.
        /// </summary>
        public static readonly DependencyProperty FormatTextProperty = DependencyProperty.Register("FormatText", typeof(System.String), typeof(Prirador.Sharepoint.Activities.FormatFieldValue), new PropertyMetadata(String.Empty));
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Format Text")]
        public System.String FormatText
        {
            get
            {
                return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.FormatFieldValue.FormatTextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.FormatFieldValue.FormatTextProperty, value);
            }
        }
				
        /// <summary>
        /// Set by executeIt with the formatted field value; workflow bindings read the result from
        /// here.
        /// </summary>
        public static readonly DependencyProperty OutputTextProperty = DependencyProperty.Register("OutputText", typeof(System.String), typeof(Prirador.Sharepoint.Activities.FormatFieldValue));
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Output Text")]
        public System.String OutputText
        {
            get
            {
                return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.FormatFieldValue.OutputTextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.FormatFieldValue.OutputTextProperty, value);
            }
        }
        #endregion

    /// <Summary>
    /// Format Field Value
    /// </Summary>
	public FormatFieldValue()
		{
		    InitializeComponent();
		}
        /// <summary>
        /// Returns Closed without running when the license check fails; otherwise exceptions,
        /// including the ArgumentNullException for FieldName, are logged and rethrown.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
			VLicense license = new VLicense();
    		if (!license.CheckLicense(this, executionContext, true))
			{
    			return ActivityExecutionStatus.Closed;
			}
            try
            {
                // Kept on the instance because the elevated delegate has no parameters; cleared in
                // finally so it does not outlive this call.
                this.ExecutionContext = executionContext;

                //Check Exists
                if (this.FieldName == null)
                {
                    throw new ArgumentNullException("FieldName");
                }

                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(executeIt));

            }
            catch (Exception e)
            {
        	    this.LogException(e);
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }
		    // Always reports Closed after a successful run, since all the work is done
		    // synchronously inside this call.
		    return ActivityExecutionStatus.Closed;
        }

        private void executeIt()
        {

            // SPSite and SPWeb are opened inside the elevated delegate and disposed in reverse
            // order by the two using statements.
            using( SPSite site = SetUserToken.OpenSiteAsUser(this.__Context.Web, this,this.__Context.Web.Url) )
            using (SPWeb web = site.OpenWeb())
            {
                // new Guid throws for a null or malformed __ListId before the list indexer is
                // reached.
                SPList list = web.Lists[new Guid(__ListId)];
                SPListItem item = list.GetItemById(this.__ListItem);
                // With FormatText "N2" the format becomes {0:N2}, so 1234.5 yields 1,234.50 under
                // a culture using comma grouping and period decimals; a null field value formats
                // as an empty string.
                this.OutputText = String.Format("{0:"  + this.FormatText + "}",item[FieldName]);
            }
        }
    }
}
