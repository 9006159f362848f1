/*
 * Checks in the file behind a SharePoint list item from a workflow step. Execute first runs the
 * license check, then stores the execution context, runs CheckInItem under elevated privileges and
 * clears the context again whatever the outcome. CheckInItem resolves ListItemUrl against the web
 * of __Context and hands the item to its SPListItem overload. That overload checks the file in
 * with Comment and the type from CheckInType, and a log line follows only when this succeeded.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using Microsoft.SharePoint.WorkflowActions;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using ZaltaVex.Licensing.v3;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class CheckInItemExtended : BaseSharepointActivity
    {
        /// <summary>
        /// Registered as a workflow dependency property so the designer can bind the workflow
        /// context; CheckInItem reads its Web to resolve ListItemUrl.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(CheckInItemExtended));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(CheckInItemExtended.__ContextProperty)));
            }
            set
            {
                base.SetValue(CheckInItemExtended.__ContextProperty, value);
            }
        }

        public static readonly DependencyProperty ListItemUrlProperty = DependencyProperty.Register("ListItemUrl", typeof(string), typeof(CheckInItemExtended));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("URL of the list item")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public string ListItemUrl
        {
            get
            {
                return ((string)(base.GetValue(CheckInItemExtended.ListItemUrlProperty)));
            }
            set
            {
                base.SetValue(CheckInItemExtended.ListItemUrlProperty, value);
            }
        }

        /// <summary>
        /// Defaults to an empty string, so an unbound comment checks the file in with no text
        /// rather than null.
        /// </summary>
        public static readonly DependencyProperty CommentProperty = DependencyProperty.Register("Comment", typeof(string), typeof(CheckInItemExtended), new PropertyMetadata(string.Empty));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Comment")]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        public string Comment
        {
            get
            {
                return ((string)(base.GetValue(CheckInItemExtended.CommentProperty)));
            }
            set
            {
                base.SetValue(CheckInItemExtended.CommentProperty, value);
            }
        }

        /// <summary>
        /// Held as an int and cast to SPCheckinType at check-in, so the default 0 means
        /// SPCheckinType.MinorCheckIn, 1 means major and 2 means overwrite.
        /// </summary>
        public static readonly DependencyProperty CheckInTypeProperty = DependencyProperty.Register("CheckInType", typeof(int), typeof(CheckInItemExtended), new PropertyMetadata(0));

        public int CheckInType
        {
            get
            {
                return ((int)(base.GetValue(CheckInItemExtended.CheckInTypeProperty)));
            }
            set
            {
                base.SetValue(CheckInItemExtended.CheckInTypeProperty, value);
            }
        }

        public CheckInItemExtended()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense objVLicense = new VLicense();

            // A failed license check closes the activity at once without touching the item, so the
            // workflow continues with the item unchanged.
            if (!objVLicense.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                // Set before the elevated call and cleared in the finally block, so it stays set
                // for the whole run. This includes LogException in the catch, because catch runs
                // before finally.
                ExecutionContext = executionContext;

                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(this.CheckInItem));
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                LogException(ex);
                // Rethrows with the original stack after tracing and logging, so the failure still
                // propagates to the workflow runtime.
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            // Reached only when the check-in succeeded; the base class decides the returned
            // status.
            return base.Execute(executionContext);
        }

        private void CheckInItem()
        {
            // The ListItemHandler delegate binds to the CheckInItem(SPListItem) overload, not this
            // parameterless one, so the helper calls back with the resolved item.
            SharePointWorkflowHelpers.InvokeWithResolvedListItem(__Context.Web, this, ListItemUrl, new SharePointWorkflowHelpers.ListItemHandler(CheckInItem));
            // Runs only after the helper returned without throwing, so the log never reports a
            // check-in that failed.
            LogComment("Item '" + ListItemUrl + "' has been checked in with comment '" + Comment + "'");
        }

        private void CheckInItem(SPListItem item)
        {
            // The int cast is not range checked: 1 gives MajorCheckIn, while a value outside the
            // enum is passed on as it is.
            item.File.CheckIn(Comment, (SPCheckinType)CheckInType);
        }

        private static void CheckIn(SPFile file, string comment, SPCheckinType checkInType, SPUser elevatedUser)
        {
            System.Reflection.MethodInfo methodInfo = typeof(SPFile).GetMethod("CheckIn",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                        null,
                        new Type[] { typeof(string), typeof(SPCheckinType), typeof(bool), typeof(SPUser) },
                        null);

            try
            {
                methodInfo.Invoke(file, new object[] { comment, checkInType, false, elevatedUser });
            }
            catch (System.Reflection.TargetInvocationException targetInvocationException)
            {
                throw targetInvocationException.InnerException;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "CheckInItemExtended";
        }
    }
}
