/*
 * Downloads a web page as text into the Html property of a workflow activity. Execute first runs a
 * license check. It then stores the execution context on the base class, runs InnerExecute under
 * SharePoint elevated privileges, and clears the stored context afterwards whether the download
 * succeeded or failed. InnerExecute builds the address from WebUrl and attaches the process's
 * default network credentials only when the target is on the same scheme and server as the current
 * site. It then reads the whole response body into one string.
 */
#pragma warning disable 1591

using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.Net;
using System.IO;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint;

namespace Prirador.Sharepoint.Activities
{
    using ZaltaVex.Licensing.v3;

    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class ReceiveHtml : BaseSharepointActivity
    {
        public ReceiveHtml()
        {
            InitializeComponent();
        }

        #region __Context
        /// <summary>
        /// Workflow context bound by the designer; when it is null, InnerExecute skips the
        /// same-server check and sends no credentials.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ReceiveHtml));
        [ValidationOption(ValidationOption.Required)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ReceiveHtml.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ReceiveHtml.__ContextProperty, value);
            }
        }
        #endregion

        #region WebUrl

        public static readonly DependencyProperty WebUrlProperty = DependencyProperty.Register("WebUrl", typeof(string), typeof(ReceiveHtml));


        [ValidationOption(ValidationOption.Required)]
        [Description("Url of the html to be downloaded ")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string WebUrl
        {
            get
            {
                return (string)GetValue(WebUrlProperty);
            }
            set
            {
                SetValue(WebUrlProperty, value);
            }
        }

        #endregion

        #region Html

        /// <summary>
        /// Output of the activity, overwritten by InnerExecute on each successful run.
        /// </summary>
        public static readonly DependencyProperty HtmlProperty = DependencyProperty.Register("Html", typeof(string), typeof(ReceiveHtml));

        [ValidationOption(ValidationOption.Required)]
        [Description("Downloaded html string")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Html
        {
            get
            {
                return (string)GetValue(HtmlProperty);
            }
            set
            {
                SetValue(HtmlProperty, value);
            }
        }

        #endregion

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var validator = new VLicense();
            // A failed check closes the activity at once, so Html keeps its previous value and
            // base.Execute is not reached.
            if (!validator.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            try
            {
                // The context is held on the base class only for the length of the elevated call;
                // the finally block resets it to null even when the call throws.
                ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(InnerExecute);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                // The exception is traced and logged before being rethrown, so the workflow still
                // sees the fault.
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }

        private void InnerExecute()
        {
            Uri targetUri = new Uri(this.ProcessStringField(WebUrl));
            System.Net.WebRequest wr = System.Net.WebRequest.Create(targetUri);
            if (__Context != null && Uri.Compare(targetUri, new Uri(__Context.Site.Url), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
            {
                wr.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            // GetResponse throws a WebException for error status codes, which reaches Execute's
            // catch block.
            var response = wr.GetResponse();
            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                // StreamReader decodes as UTF-8 unless the body starts with a byte order mark; it
                // does not read the charset header of the response.
                Html = sr.ReadToEnd();
            }
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ReceiveHtml";
        }
    }
}
