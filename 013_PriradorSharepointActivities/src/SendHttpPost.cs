/*
 * Workflow activity that sends an HTTP POST, built from its properties, to a URL and then discards
 * the response. Execute checks the license, sets the inherited ExecutionContext, runs Default, and
 * logs then rethrows any error before clearing the context. Default creates the request from the
 * processed URL, chooses explicit or default network credentials, sets the method and any headers,
 * writes the processed body, and waits for the response so that the request completes. Nothing is
 * read back from the server.
 */
using System;
using System.ComponentModel;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using System.Net;
using System.IO;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Send data using page POST
    /// </summary>
    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class SendHttpPost : BaseSharepointActivity
    {
        /// <summary>
        /// Current SharePoint site
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(SendHttpPost));

       /// <summary>
        /// Current SharePoint site
        /// </summary>
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(__ContextProperty)));
            }
            set
            {
                base.SetValue(__ContextProperty, value);
            }
        }


        #region parameters

        /// <summary>
        /// Web UrlProperty
        /// </summary>
        public static readonly DependencyProperty WebUrlProperty = DependencyProperty.Register("WebUrl", typeof(string), typeof(SendHttpPost));

        /// <summary>
        /// Web URL to POST result
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        [Description("Url of the html to sent http post")]
        public string WebUrl
        {
            get
            {
                // Processed by ProcessStringField before WebRequest.Create, so the resulting URL's
                // scheme decides which kind of request is created.
                return ((string)(base.GetValue(SendHttpPost.WebUrlProperty)));
            }
            set
            {
                base.SetValue(SendHttpPost.WebUrlProperty, value);
            }
        }


        /// <summary>
        /// Http headers to POST
        /// </summary>
        public static readonly DependencyProperty HeadersProperty = DependencyProperty.Register("Headers", typeof(string), typeof(SendHttpPost));

        /// <summary>
        /// Http headers to POST
        /// </summary>
        [Browsable(true)]
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Post http headers")]
        public string Headers
        {
            get
            {
                // Processed and passed to WebRequestActivity.SetRequestHeaders only when the raw
                // value is not null or empty.
                return ((string)(base.GetValue(HeadersProperty)));
            }
            set
            {
                base.SetValue(HeadersProperty, value);
            }
        }

        /// <summary>
        /// Post Data
        /// </summary>
        public static readonly DependencyProperty PostDataProperty = DependencyProperty.Register("PostData", typeof(string), typeof(SendHttpPost));

        /// <summary>
        /// Post Data
        /// </summary>
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Post request data")]
        public string PostData
        {
            get
            {
                return ((string)(base.GetValue(PostDataProperty)));
            }
            set
            {
                base.SetValue(PostDataProperty, value);
            }
        }


        /// <summary>
        /// User name for the request credentials
        /// </summary>
        public static readonly DependencyProperty UserProperty = DependencyProperty.Register("User", typeof(string), typeof(SendHttpPost));

        /// <summary>
        /// User Name
        /// </summary>
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Description("User")]
        public string User
        {
            get
            {
                // Used only when it is not null or empty and Password is not null; otherwise the
                // default network credentials are used.
                return ((string)(base.GetValue(UserProperty)));
            }
            set
            {
                base.SetValue(UserProperty, value);
            }
        }


        /// <summary>
        /// Password for the request credentials
        /// </summary>
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(SendHttpPost));

        /// <summary>
        /// Password
        /// </summary>
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Password")]
        public string Password
        {
            get
            {
                return ((string)(base.GetValue(PasswordProperty)));
            }
            set
            {
                base.SetValue(PasswordProperty, value);
            }
        }

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public SendHttpPost()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Executes the SendHttpPost
        /// </summary>
        /// <param name="executionContext">Provides a structure of methods that can be called by an activity or workflow to schedule execution or request callbacks during the execution process.</param>
        /// <returns>The value returned either represents how the execution and scheduling of the activity is to progress or signals that an error has occurred. </returns>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense license = new VLicense();
            // If the license check fails, the activity closes without sending the request.
            bool licrun = license.CheckLicense(this, executionContext, true);
            if (licrun == false)
            {
                return ActivityExecutionStatus.Closed;
            }
            try
            {
                ExecutionContext = executionContext;
                // Unlike the email activity, Default runs directly here and is not wrapped in
                // RunWithElevatedPrivileges.
                Default();
            }
            catch (Exception e)
            {
                // Writes the error to the trace and to LogException, then rethrows it so the
                // workflow faults.
                System.Diagnostics.Trace.WriteLine(e.ToString());
                LogException(e);
                throw;
            }
            finally
            {
                // Cleared in finally so the context is not kept after the call, whether it
                // succeeded or failed.
                ExecutionContext = null;
            }

            return base.Execute(executionContext);
        }

        /// <summary>
        /// Performs SendHttpPost logic
        /// </summary>
        private void Default()
        {
            WebRequest request = WebRequest.Create(ProcessStringField(WebUrl));
            // Example: User "svc" with Password "" still builds a NetworkCredential with an empty
            // password, while an empty User falls back to the default credentials.
            if(!string.IsNullOrEmpty(User) && Password !=null)
            {
                request.Credentials = new NetworkCredential(User, Password);
            }else
            {
                // DefaultNetworkCredentials are the credentials of the security context the code
                // is running in.
                request.Credentials = CredentialCache.DefaultNetworkCredentials;
            }

            // The method must be POST before GetRequestStream is called, because an HTTP GET
            // request refuses to supply a request stream.
            request.Method = "POST";
            if (!string.IsNullOrEmpty(Headers))
            {
                // Headers are set before the request stream is opened, because an HTTP request
                // cannot change its headers once writing has begun.
                WebRequestActivity.SetRequestHeaders(request, ProcessStringField(Headers)); 
            }            

            // Disposing the writer closes the request stream, which must happen before
            // GetResponse; StreamWriter writes the body as UTF-8 by default.
            using (StreamWriter sw = new StreamWriter(request.GetRequestStream()))
            {            
                sw.Write(ProcessStringField(PostData));
            }

            // GetResponse completes the exchange; an error HTTP status throws WebException, which
            // Execute logs and rethrows, and the body is never read before the response is
            // disposed.
            using (WebResponse res = request.GetResponse())
            {
            }

        }

        /// <summary>
        /// Sets the activity Name used by the workflow.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "SendHttpPost";
        }
    }
}
