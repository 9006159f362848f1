/*
 * Workflow activity that creates one directory on an FTP server by sending an MKD request. Its
 * settings are workflow dependency properties bound in the designer. Execute checks the license,
 * stores the execution context on the instance and runs executeIt with elevated SharePoint
 * privileges. executeIt resolves the host, path and directory name and builds an ftp URI from them
 * with FtpPort. It then picks explicit or default network credentials and logs the server's status
 * text. When the host resolves to empty, GetOutboundSmtp supplies one from the site's web
 * application, which is why __Context is needed.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using ZaltaVex.Licensing.v3;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Xml.Serialization;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;

namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public partial class CreateFtpDirectory : BaseSharepointActivity
	{
		#region Dependency Properties
        /// <summary>
        /// Used at design-time to specify the current SharePoint site context being used 
        /// by the workflow.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(CreateFtpDirectory)); 
		/// <summary>
		/// Workflow context supplied by the designer; executeIt reads it only through
		/// GetOutboundSmtp, when the host resolves to empty, where its Site.ID reopens the site
		/// collection.
		/// </summary>
		[ValidationOption(ValidationOption.Required)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ( ( WorkflowContext )( base.GetValue( CreateFtpDirectory.__ContextProperty ) ) );
            }
            set
            {
                base.SetValue( CreateFtpDirectory.__ContextProperty, value );
            }
        }		
				
        public static readonly DependencyProperty ListItemProperty = DependencyProperty.Register("ListItem", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.CreateFtpDirectory));
				
        /// <summary>
        /// Defaults to "localhost"; the value passes through ProcessStringField before use, and an
        /// empty or null result switches to the outbound mail server address.
        /// </summary>
        public static readonly DependencyProperty FtpHostProperty = DependencyProperty.Register("FtpHost", typeof(System.String), typeof(Prirador.Sharepoint.Activities.CreateFtpDirectory), new PropertyMetadata("localhost"));
		[ValidationOption(ValidationOption.Required)]
		[DefaultValue("localhost")]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Ftp Host")]
        public System.String FtpHost
        {
            get
            {
                return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.FtpHostProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.FtpHostProperty, value);
            }
        }
				
        /// <summary>
        /// Port placed in the request URI; 21 is the standard FTP control port.
        /// </summary>
        public static readonly DependencyProperty FtpPortProperty = DependencyProperty.Register("FtpPort", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.CreateFtpDirectory), new PropertyMetadata(21));
		[ValidationOption(ValidationOption.Required)]
		[DefaultValue(21)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Ftp Port")]
        public System.Int32 FtpPort
        {
            get
            {
                return ((System.Int32)(base.GetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.FtpPortProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.FtpPortProperty, value);
            }
        }
				
        /// <summary>
        /// Parent folder of the new directory; a null result from ProcessStringField is treated as
        /// empty, so the directory is then created directly under the URI root.
        /// </summary>
        public static readonly DependencyProperty PathProperty = DependencyProperty.Register("Path", typeof(System.String), typeof(Prirador.Sharepoint.Activities.CreateFtpDirectory), new PropertyMetadata(String.Empty));
		[ValidationOption(ValidationOption.Required)]
		[DefaultValue("")]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Path")]
        public System.String Path
        {
            get
            {
                return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.PathProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.PathProperty, value);
            }
        }
				
        /// <summary>
        /// Only used together with FtpPassword: a null or empty user selects the default network
        /// credentials in executeIt.
        /// </summary>
        public static readonly DependencyProperty FtpUserProperty = DependencyProperty.Register("FtpUser", typeof(System.String), typeof(Prirador.Sharepoint.Activities.CreateFtpDirectory));
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Ftp User")]
        public System.String FtpUser
        {
            get
            {
                return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.FtpUserProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.FtpUserProperty, value);
            }
        }
				
        /// <summary>
        /// Must be non-null for FtpUser to be used; an empty string still counts as a password.
        /// </summary>
        public static readonly DependencyProperty FtpPasswordProperty = DependencyProperty.Register("FtpPassword", typeof(System.String), typeof(Prirador.Sharepoint.Activities.CreateFtpDirectory));
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Ftp Password")]
        public System.String FtpPassword
        {
            get
            {
                return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.FtpPasswordProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.FtpPasswordProperty, value);
            }
        }
				
        /// <summary>
        /// Copied onto FtpWebRequest.EnableSsl and shown in the log line before the request is
        /// sent.
        /// </summary>
        public static readonly DependencyProperty EnableSslProperty = DependencyProperty.Register("EnableSsl", typeof(System.Boolean), typeof(Prirador.Sharepoint.Activities.CreateFtpDirectory), new PropertyMetadata(false));
		[ValidationOption(ValidationOption.Required)]
		[DefaultValue(false)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Enable Ssl")]
        public System.Boolean EnableSsl
        {
            get
            {
                return ((System.Boolean)(base.GetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.EnableSslProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.EnableSslProperty, value);
            }
        }
				
        /// <summary>
        /// Last segment of the created path; a null value after ProcessStringField makes
        /// Path.Combine throw ArgumentNullException inside the elevated call.
        /// </summary>
        public static readonly DependencyProperty DirectoryNameProperty = DependencyProperty.Register("DirectoryName", typeof(System.String), typeof(Prirador.Sharepoint.Activities.CreateFtpDirectory));
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Directory Name")]
        public System.String DirectoryName
        {
            get
            {
                return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.DirectoryNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.CreateFtpDirectory.DirectoryNameProperty, value);
            }
        }
        #endregion

    /// <Summary>
    /// Create Ftp Directory
    /// </Summary>
	public CreateFtpDirectory()
		{
		    InitializeComponent();
		}
        /// <summary>
        /// Returns Closed without doing anything when the license check fails; otherwise any
        /// failure from executeIt is traced, logged and rethrown, so the workflow sees the original
        /// exception.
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
                // Held on the instance only while the elevated delegate runs, because the delegate
                // takes no arguments; finally clears it on success and on failure.
                this.ExecutionContext = executionContext;

                // executeIt runs under the elevated identity, so the default network credentials
                // and the SPSite opened in GetOutboundSmtp belong to that identity, not to the
                // workflow's user.
                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(executeIt));
            }
            catch (Exception e)
            {
                // Written to trace output as well as to the workflow log, then rethrown with its
                // stack intact by the bare throw.
                Trace.WriteLine(e.ToString());
        	    this.LogException(e);
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }
    	    // Reached only after a successful request; the final status comes from the base
    	    // class's Execute.
    	    return base.Execute(executionContext);
        }

        private void executeIt()
        {
		    string server = ProcessStringField(this.FtpHost);

            if (String.IsNullOrEmpty(server))
            {
                server = GetOutboundSmtp();
            }

            // The ?? keeps Path.Combine from receiving null for the parent part; with an empty
            // path the combined value is just the directory name.
            string path = ProcessStringField(this.Path) ?? String.Empty;
            string name = ProcessStringField(this.DirectoryName);
            UriBuilder builder = new UriBuilder("ftp", server, this.FtpPort, System.IO.Path.Combine(path, name));

			this.LogComment(String.Format("Creating FTP Directory at '{0}', Ssl = {1}", builder, this.EnableSsl));
            // WebRequest.Create picks the request class from the ftp scheme, so the cast to
            // FtpWebRequest holds for this URI.
            FtpWebRequest ftp = (FtpWebRequest)HttpWebRequest.Create(builder.Uri);

            // MKD is the FTP make-directory command; active mode is used and the control
            // connection is closed once the request completes.
            ftp.Method = "MKD";
            ftp.EnableSsl = EnableSsl;
            ftp.KeepAlive = false;
            ftp.UsePassive = false;

            // If none is specified, use the default credentials
            if (!String.IsNullOrEmpty(this.FtpUser) && this.FtpPassword != null)
            {
                ftp.Credentials = new NetworkCredential(this.FtpUser, this.FtpPassword);
            }
            else
            {
                ftp.Credentials = CredentialCache.DefaultNetworkCredentials;
            }

            // GetResponse throws WebException when the server answers MKD with an error status,
            // and that exception reaches Execute's catch.
            FtpWebResponse response = (FtpWebResponse)ftp.GetResponse();
            response.Close();

            // The status text is read after Close and written with LogComment as the record of the
            // server's reply.
            string result = response.StatusDescription;
            this.LogComment(result); 

        }

        /// <summary>
        /// Opens a fresh SPSite from the workflow site's ID inside the elevated delegate and
        /// disposes it before returning the outbound mail server's address.
        /// </summary>
        private string GetOutboundSmtp()
        {
            using( SPSite site = new SPSite(this.__Context.Site.ID))
            {
                return site.WebApplication.OutboundMailServiceInstance.Server.Address;
            }
        }

    }
}
