/*
 * Workflow activity that reads a field's value from a list item's version history into
 * OutputValue. Execute checks the license and runs DoWork under elevated privileges, with the base
 * ExecutionContext set only for that call. DoWork opens the current web and finds the list by the
 * GUID in ListId and the item by ListItem. It hands the item, FieldName and Mode to
 * ListItemHelper.GetFieldVersionValue, and the result becomes OutputValue. Errors are traced,
 * logged and rethrown.
 */
using System;
using System.ComponentModel;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using Prirador.Sharepoint.Activities.Utils;
using System.Diagnostics;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class GetListItemVersionHistory : BaseSharepointActivity
    {
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(GetListItemVersionHistory.__ContextProperty))); }
            set { base.SetValue(GetListItemVersionHistory.__ContextProperty, value); }
        }

        /// <summary>
        /// Backing store for __Context. Its Web supplies the URL of the site that DoWork opens.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(GetListItemVersionHistory));

        #region Properties

        /// <summary>
        /// Must hold a GUID string. The Guid constructor in DoWork throws on a null or malformed
        /// value, which is then logged and rethrown.
        /// </summary>
        public static readonly DependencyProperty ListIdProperty = DependencyProperty.Register("ListId", typeof(string), typeof(GetListItemVersionHistory));

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list we are working with")]
        [ValidationOption(ValidationOption.Required)]
        public string ListId
        {
            get { return ((string)(base.GetValue(GetListItemVersionHistory.ListIdProperty))); }
            set { base.SetValue(GetListItemVersionHistory.ListIdProperty, value); }
        }

        /// <summary>
        /// Integer ID of the item, passed as is to GetItemById.
        /// </summary>
        public static readonly DependencyProperty ListItemProperty = DependencyProperty.Register("ListItem", typeof(int), typeof(GetListItemVersionHistory));

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Description("ID of the list item we are working with")]
        public int ListItem
        {
            get { return ((int)(base.GetValue(GetListItemVersionHistory.ListItemProperty))); }
            set { base.SetValue(GetListItemVersionHistory.ListItemProperty, value); }
        }

        /// <summary>
        /// Cast directly to FieldVersionMode in DoWork. It defaults to 0 through the property
        /// metadata, so an unset Mode selects whichever enum member has the value 0.
        /// </summary>
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register("Mode", typeof(int), typeof(GetListItemVersionHistory), new PropertyMetadata(0));

        [ValidationOption(ValidationOption.Required)]
        [Description("ID of the list item we are working with")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int Mode
        {
            get { return ((int)(base.GetValue(GetListItemVersionHistory.ModeProperty))); }
            set { base.SetValue(GetListItemVersionHistory.ModeProperty, value); }
        }

        /// <summary>
        /// Passed unchanged to GetFieldVersionValue as the name of the field to read.
        /// </summary>
        public static readonly DependencyProperty FieldNameProperty = DependencyProperty.Register("FieldName", typeof(string), typeof(GetListItemVersionHistory));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Name of field")]
        public string FieldName
        {
            get { return ((string)(base.GetValue(GetListItemVersionHistory.FieldNameProperty))); }
            set { base.SetValue(GetListItemVersionHistory.FieldNameProperty, value); }
        }

        /// <summary>
        /// Typed as object so that any field value type can be returned. It is written only by
        /// DoWork.
        /// </summary>
        public static readonly DependencyProperty OutputValueProperty = DependencyProperty.Register("OutputValue", typeof(object), typeof(GetListItemVersionHistory));

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Output value")]
        [ValidationOption(ValidationOption.Required)]
        public object OutputValue
        {
            get
            {
                return (base.GetValue(GetListItemVersionHistory.OutputValueProperty));
            }
            set
            {
                base.SetValue(GetListItemVersionHistory.OutputValueProperty, value);
            }
        }
        #endregion
        public GetListItemVersionHistory()
            : base()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "GetListItemVersionHistory";
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var lic1 = new VLicense();
            // When the license check fails, the activity closes immediately and OutputValue is not
            // written.
            if (!lic1.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
            try
            {
                // The base ExecutionContext is set only for the elevated call, and the finally
                // block clears it whether DoWork succeeds or throws.
                base.ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(DoWork);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                LogException(e);
                // Rethrowing after logging lets the workflow runtime fault the activity instead of
                // continuing with an unset OutputValue.
                throw;
            }
            finally
            {
                base.ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }

        private void DoWork()
        {
            // The site is opened for the current web's URL, so the list must live in that web. The
            // site and web are disposed when DoWork returns, after OutputValue has been assigned.
            using (var site = SetUserToken.OpenSiteAsUser(__Context.Web, this, this.__Context.Web.Url))
            {
                using (var web = site.OpenWeb())
                {
                    var list = web.Lists[new Guid(this.ListId)];
                    var listItem = list.GetItemById(this.ListItem);
                    // The integer Mode is converted to the helper's enum here, so the helper
                    // decides how the version history is read for that mode.
                    this.OutputValue = ListItemHelper.GetFieldVersionValue(listItem, FieldName, (FieldVersionMode)Mode);
                }
            }
        }
    }
}
