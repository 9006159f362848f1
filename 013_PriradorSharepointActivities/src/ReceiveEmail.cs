/*
 * A SharePoint workflow activity that, after a license check, reads the first message from a POP3
 * mailbox, copies its sender, recipients, subject and body into bindable output properties, and
 * deletes it from the server. The connection settings come from dependency properties. When no
 * host is given, the activity uses the address of the web application's outbound mail server.
 * Execute keeps the execution context in the ExecutionContext member while the mail work runs
 * under elevated privileges, and clears it afterwards.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Workflow.Activities;
using Microsoft.SharePoint.Utilities;

using ZaltaVex.Licensing.v3;
using Prirador.Sharepoint.Activities.Net.Mail;

namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class ReceiveEmail : BaseSharepointActivity
	{

		/// <summary>
		/// The constructor gives each new instance the name "ReceiveEmail" through
		/// InitializeComponent.
		/// </summary>
		public ReceiveEmail() {
			InitializeComponent();
		}

		#region Dependency properties
		/// <summary>
		/// Workflow context bound from the hosting workflow. The site ID is read from it only when
		/// Pop3Host is blank and the outbound mail server must be looked up.
		/// </summary>
		public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ReceiveEmail));

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description(@"Current SharePoint Site")]
		[Browsable(true)]
		[ValidationOption(ValidationOption.Required)]
		public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context {
			get {
				return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ReceiveEmail.__ContextProperty)));
			}
			set {
				base.SetValue(Prirador.Sharepoint.Activities.ReceiveEmail.__ContextProperty, value);
			}
		}

		/// <summary>
		/// The value is passed through ProcessStringField before use. If the result is null or
		/// empty, the outbound mail server address takes its place.
		/// </summary>
		public static readonly DependencyProperty Pop3HostProperty = DependencyProperty.Register("Pop3Host", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ReceiveEmail));

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description("Pop3 host.")]
		[Browsable(true)]
		[ValidationOption(ValidationOption.Required)]
		public string Pop3Host {
			get {
				return (string)base.GetValue(Prirador.Sharepoint.Activities.ReceiveEmail.Pop3HostProperty);
			}
			set {
				base.SetValue(Prirador.Sharepoint.Activities.ReceiveEmail.Pop3HostProperty, value);
			}
		}

		/// <summary>
		/// The default of 110 comes from the registration metadata. Pop3SecureConnectionType does
		/// not change it, so pop3s or another port must be set explicitly.
		/// </summary>
		public static readonly DependencyProperty Pop3PortProperty = DependencyProperty.Register("Pop3Port", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.ReceiveEmail), new PropertyMetadata(110));

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description("Pop3 port.")]
		[DefaultValue(110)]
		[Browsable(true)]
		[ValidationOption(ValidationOption.Required)]
		public int Pop3Port {
			get {
				return (int)base.GetValue(Prirador.Sharepoint.Activities.ReceiveEmail.Pop3PortProperty);
			}
			set {
				base.SetValue(Prirador.Sharepoint.Activities.ReceiveEmail.Pop3PortProperty, value);
			}
		}

		public static readonly DependencyProperty Pop3UserProperty = DependencyProperty.Register("Pop3User", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ReceiveEmail));

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description("Pop3 user.")]
		[Browsable(true)]
		[ValidationOption(ValidationOption.Required)]
		public string Pop3User {
			get {
				return (string)base.GetValue(Prirador.Sharepoint.Activities.ReceiveEmail.Pop3UserProperty);
			}
			set {
				base.SetValue(Prirador.Sharepoint.Activities.ReceiveEmail.Pop3UserProperty, value);
			}
		}

		public static readonly DependencyProperty Pop3PasswordProperty = DependencyProperty.Register("Pop3Password", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ReceiveEmail));

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description("Pop3 password.")]
		[Browsable(true)]
		[ValidationOption(ValidationOption.Required)]
		public string Pop3Password {
			get {
				return (string)base.GetValue(Prirador.Sharepoint.Activities.ReceiveEmail.Pop3PasswordProperty);
			}
			set {
				base.SetValue(Prirador.Sharepoint.Activities.ReceiveEmail.Pop3PasswordProperty, value);
			}
		}

		/// <summary>
		/// Only 1 and 2 are recognised. Any other number, including 0, gives a plain unencrypted
		/// connection.
		/// </summary>
		public static readonly DependencyProperty Pop3SecureConnectionTypeProperty = DependencyProperty.Register("Pop3SecureConnectionType", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.ReceiveEmail));

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description("Pop3 secure connection type.")]
		[DefaultValue(0)]
		[Browsable(true)]
		[ValidationOption(ValidationOption.Required)]
		public int Pop3SecureConnectionType {
			get {
				return (int)base.GetValue(Prirador.Sharepoint.Activities.ReceiveEmail.Pop3SecureConnectionTypeProperty);
			}
			set {
				base.SetValue(Prirador.Sharepoint.Activities.ReceiveEmail.Pop3SecureConnectionTypeProperty, value);
			}
		}

		/// <summary>
		/// Output flag that is reset to false at the start of every run and set true only after a
		/// message has been fetched. When it is false, Subject, Body and the header properties keep
		/// whatever values they held before, so read them only when this is true.
		/// </summary>
		public static readonly DependencyProperty HasEmailProperty = DependencyProperty.Register("HasEmail", typeof(System.Boolean), typeof(Prirador.Sharepoint.Activities.ReceiveEmail), new PropertyMetadata(false));

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description("Indicates whether this instance has email.")]
		[DefaultValue(false)]
		[Browsable(true)]
		[ValidationOption(ValidationOption.Required)]
		public bool HasEmail {
			get {
				return (bool)base.GetValue(Prirador.Sharepoint.Activities.ReceiveEmail.HasEmailProperty);
			}
			set {
				base.SetValue(Prirador.Sharepoint.Activities.ReceiveEmail.HasEmailProperty, value);
			}
		}

		public static readonly DependencyProperty SubjectProperty = DependencyProperty.Register("Subject", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ReceiveEmail));

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description("Email subject")]
		[Browsable(true)]
		[ValidationOption(ValidationOption.Required)]
		public string Subject {
			get {
				return (string)base.GetValue(Prirador.Sharepoint.Activities.ReceiveEmail.SubjectProperty);
			}
			set {
				base.SetValue(Prirador.Sharepoint.Activities.ReceiveEmail.SubjectProperty, value);
			}
		}

		public static readonly DependencyProperty BodyProperty = DependencyProperty.Register("Body", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ReceiveEmail));

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description("Email body")]
		[Browsable(true)]
		[ValidationOption(ValidationOption.Required)]
		public string Body {
			get {
				return (string)base.GetValue(Prirador.Sharepoint.Activities.ReceiveEmail.BodyProperty);
			}
			set {
				base.SetValue(Prirador.Sharepoint.Activities.ReceiveEmail.BodyProperty, value);
			}
		}

		/// <summary>
		/// Receives only the address part of the sender (email.From.Address), not any display name.
		/// </summary>
		public static readonly DependencyProperty FromEmailHeaderProperty = DependencyProperty.Register("FromEmailHeader", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ReceiveEmail));

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description("Sender address.")]
		[Browsable(true)]
		[ValidationOption(ValidationOption.Required)]
		public string FromEmailHeader {
			get {
				return (string)base.GetValue(Prirador.Sharepoint.Activities.ReceiveEmail.FromEmailHeaderProperty);
			}
			set {
				base.SetValue(Prirador.Sharepoint.Activities.ReceiveEmail.FromEmailHeaderProperty, value);
			}
		}

		/// <summary>
		/// Receives the To value exactly as the message object returns it, which may hold several
		/// recipients in one string.
		/// </summary>
		public static readonly DependencyProperty ToEmailHeaderProperty = DependencyProperty.Register("ToEmailHeader", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ReceiveEmail));

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Description("Recipients addresses.")]
		[Browsable(true)]
		[ValidationOption(ValidationOption.Required)]
		public string ToEmailHeader {
			get {
				return (string)base.GetValue(Prirador.Sharepoint.Activities.ReceiveEmail.ToEmailHeaderProperty);
			}
			set {
				base.SetValue(Prirador.Sharepoint.Activities.ReceiveEmail.ToEmailHeaderProperty, value);
			}
		}
		#endregion

		/// <summary>
		/// A failed license check closes the activity straight away, without contacting the mailbox
		/// or changing any output. Any exception from the mail work is traced, logged and rethrown,
		/// so the workflow sees the failure. On success the final status comes from base.Execute.
		/// </summary>
		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext) {
			var check = new VLicense();
			if (!check.CheckLicense(this, executionContext, true)) {
				return ActivityExecutionStatus.Closed;
			}

			try
			{
				// RunWithElevatedPrivileges takes a parameterless delegate, so the context reaches
				// the delegate through this member. The finally block clears it whether the run
				// succeeds or fails.
				ExecutionContext = executionContext;
				SPSecurity.RunWithElevatedPrivileges(ReceiveEmailElevated);
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception.ToString());
				LogException(exception);
				throw;
			}
			finally
			{
				ExecutionContext = null;
			}

			return base.Execute(executionContext);
		}

		/// <summary>
		/// The steps must run in order: connect, authenticate with User then Pass, read the mailbox
		/// stats, list UIDs, fetch and delete one message, then quit. At most one message is
		/// handled per run. With three messages waiting, one is read and removed and the other two
		/// remain for later runs.
		/// </summary>
		private void ReceiveEmailElevated()
		{
			// Init
			HasEmail = false;
			// Only the host goes through ProcessStringField. The port, user and password are used
			// as stored.
			var host = ProcessStringField(Pop3Host);
			var port = Pop3Port;
			if (string.IsNullOrEmpty(host))
			{
				host = GetOutgoingMailAddress();
			}

			// Go
			var connection = new Pop3Client();
			LogComment(string.Format("Connecting to '{0}:{1}' POP3 server", host, port));
			if (Pop3SecureConnectionType == 1) // SSL pop3s
			{
				connection.Connect(host, port);
			}
			else if (Pop3SecureConnectionType == 2) // STARTTLS
			{
				// The plain connection is opened first and then upgraded. StartTLS receives the
				// same host name.
				connection.Connect_PlainText(host, port);
				connection.StartTLS(host);
			}
			else // plain pop3
			{
				connection.Connect_PlainText(host, port);
			}
			LogComment(string.Format("Authenticating '{0}'", Pop3User));
			connection.User(Pop3User);
			connection.Pass(Pop3Password);
			MailboxStatus stat = connection.GetMailboxStats();
			// Both the message count and the UID list must be non-empty before anything is
			// fetched. If either is zero, the outputs other than HasEmail stay untouched.
			if (stat.MessageCount > 0) {
				LogComment("Receiving a new email");
				MessageList uidl = connection.GetMessageUIDs();
				if (uidl.Count > 0) {
					// The same entry, uidl[0].MessageNumber, is used for the fetch and for the
					// delete, so the message that gets removed is the one whose fields were
					// copied.
					EmailMessage email = connection.GetMessage(uidl[0].MessageNumber);
					HasEmail = true;
					FromEmailHeader = email.From.Address;
					ToEmailHeader = email.To;
					Subject = email.Subject;
					// The plain-text body is preferred. Body is used only when TextBody is null.
					Body = email.TextBody ?? email.Body;
					// The deletion happens only after every output property has been assigned.
					connection.DeleteMessage(uidl[0].MessageNumber);
				}
			}
			// This point is reached only when no step above threw. If one did, the exception
			// leaves the method before Quit is called.
			connection.Quit();
			LogComment("Quit");
		}

		/// <summary>
		/// The site is opened anew by the ID from __Context, and the using block disposes it.
		/// Because this runs inside the elevated delegate, it opens with elevated rights. The
		/// return value is the address of the web application's outbound mail service instance
		/// server.
		/// </summary>
		private string GetOutgoingMailAddress()
		{
			using (var web = new SPSite(__Context.Site.ID))
			{
				return web.WebApplication.OutboundMailServiceInstance.Server.Address;
			}
		}

		/// <summary>
		/// This attribute makes the debugger step over this method.
		/// </summary>
		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "ReceiveEmail";
		}
	}
}
