/*
 * Sends an SMS text to one or more recipients through an OmsClient from a workflow. Execute checks
 * the license, stores the execution context for logging and runs SendMessage with elevated
 * privileges. SendMessage expands the message through ProcessStringField and builds the client
 * with CreateClient. It uses either the explicit OmsServerUrl, User and Password or the web
 * application's outbound SMS account. The recipient string is split by SplitRecipients. Errors are
 * logged and rethrown, and a successful run returns Closed directly.
 */
namespace Prirador.Sharepoint.Activities
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Linq;
	using System.Workflow.ComponentModel;
	using System.Workflow.ComponentModel.Compiler;
	using System.Workflow.Activities;
	using System.Workflow.Runtime;
	
	using Microsoft.SharePoint.Workflow;
	using Microsoft.SharePoint.WorkflowActions;
	using Microsoft.SharePoint.Utilities;
	using System.Data;
	using System.Data.Sql;
	using System.Data.SqlClient;
	using ZaltaVex.Licensing.v3;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Publishing;
	using Microsoft.SharePoint.Navigation;
	using Microsoft.SharePoint.MobileMessage;
	using System.Diagnostics;
	using Prirador.Sharepoint.Activities.Net.Clickatell;
	using Prirador.SharePoint.AlertSendJob.Net.Oms;
	
	[System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class SendSmsOfficeMobileService : BaseSharepointActivity
{
		#region Dependency properties

	/// <summary>
	/// The __ Context property
	/// </summary>

	[Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("Current SharePoint Site"), ValidationOption(ValidationOption.Required)]
	public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context		
	{
		get		
		{
			return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(SendSmsOfficeMobileService.__ContextProperty)));
		}
		set		
		{
			base.SetValue(SendSmsOfficeMobileService.__ContextProperty, value);
		}
	}
	/// <summary>
	/// Read only when OmsServerUrl is empty, to reach the web application's
	/// OutboundSmsServiceAccount.
	/// </summary>
	public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(SendSmsOfficeMobileService));
	
			/// <summary>
			/// The OmsServerUrl dependency property.
			/// </summary>
		[Description("OmsServerUrl"), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
		public string OmsServerUrl
		{
			get
			{
				return ((string)(base.GetValue(SendSmsOfficeMobileService.OmsServerUrlProperty)));
			}
			set
			{
				base.SetValue(SendSmsOfficeMobileService.OmsServerUrlProperty, value);
			}
		}
		/// <summary>
		/// Null or empty switches CreateClient to the web application's configured account; any
		/// other value makes User and Password be used as given.
		/// </summary>
		public static readonly DependencyProperty OmsServerUrlProperty = DependencyProperty.Register("OmsServerUrl", typeof(System.String), typeof(SendSmsOfficeMobileService));

			/// <summary>
			/// The User dependency property.
			/// </summary>
		[Description("User"), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
		public string User
		{
			get
			{
				return ((string)(base.GetValue(SendSmsOfficeMobileService.UserProperty)));
			}
			set
			{
				base.SetValue(SendSmsOfficeMobileService.UserProperty, value);
			}
		}
		/// <summary>
		/// Ignored when OmsServerUrl is empty, as is Password.
		/// </summary>
		public static readonly DependencyProperty UserProperty = DependencyProperty.Register("User", typeof(System.String), typeof(SendSmsOfficeMobileService), new PropertyMetadata(""));

			/// <summary>
			/// The Password dependency property.
			/// </summary>
		[Description("Password"), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
		public string Password
		{
			get
			{
				return ((string)(base.GetValue(SendSmsOfficeMobileService.PasswordProperty)));
			}
			set
			{
				base.SetValue(SendSmsOfficeMobileService.PasswordProperty, value);
			}
		}
		public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(System.String), typeof(SendSmsOfficeMobileService), new PropertyMetadata(""));

			/// <summary>
			/// The DestinationAddr dependency property.
			/// </summary>
		[Description("DestinationAddr"), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
		public string DestinationAddr
		{
			get
			{
				return ((string)(base.GetValue(SendSmsOfficeMobileService.DestinationAddrProperty)));
			}
			set
			{
				base.SetValue(SendSmsOfficeMobileService.DestinationAddrProperty, value);
			}
		}
		/// <summary>
		/// Recipients separated by ';' or ','; they are handed to the client as an array.
		/// </summary>
		public static readonly DependencyProperty DestinationAddrProperty = DependencyProperty.Register("DestinationAddr", typeof(System.String), typeof(SendSmsOfficeMobileService), new PropertyMetadata(""));

			/// <summary>
			/// The Message dependency property.
			/// </summary>
		[Description("Message"), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
		public string Message
		{
			get
			{
				return ((string)(base.GetValue(SendSmsOfficeMobileService.MessageProperty)));
			}
			set
			{
				base.SetValue(SendSmsOfficeMobileService.MessageProperty, value);
			}
		}
		/// <summary>
		/// Passed through ProcessStringField before sending.
		/// </summary>
		public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(System.String), typeof(SendSmsOfficeMobileService), new PropertyMetadata(""));
			#endregion

		public SendSmsOfficeMobileService()
		{
			this.InitializeComponent();
		}

		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			VLicense license = new VLicense();
			// A failed license check closes the activity without sending.
			if (!license.CheckLicense(this, executionContext, true))
			{
				return ActivityExecutionStatus.Closed;
			}

			try
			{
				ExecutionContext = executionContext;
				SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(this.SendMessage));
			}
			catch (ClickatellApiException apiException)
			{
				LogErrorMessage(apiException.Message);
				throw;
			}
			catch (Exception ex)
			{
				LogException(ex);
				throw;
			}
			finally
			{
				ExecutionContext = null;
			}

			// Returns Closed directly instead of calling base.Execute.
			return ActivityExecutionStatus.Closed;
		}

		private void SendMessage()
		{
			string recipients = DestinationAddr;
			string text = ProcessStringField(Message);
			OmsClient client = CreateClient();
			client.SendSms(text, SplitRecipients(recipients));
		}

		/// <summary>
		/// With an empty OmsServerUrl, the URL, user ID and password come from the web
		/// application's outbound SMS account. A missing account throws ArgumentException. The
		/// stored password goes through SharePointWorkflowHelpers.ConvertToPlainText before it is
		/// assigned.
		/// </summary>
		private OmsClient CreateClient()
		{
			OmsClient client = new OmsClient();
			if (string.IsNullOrEmpty(OmsServerUrl))
			{
				SPMobileMessagingAccount account = __Context.Web.Site.WebApplication.OutboundSmsServiceAccount;
				if (account == null)
				{
					throw new ArgumentException("OutboundSmsServiceAccount is null");
				}
				client.OmsServerUrl = account.ServiceUrl;
				client.UserId = account.UserId;
				client.Password = SharePointWorkflowHelpers.ConvertToPlainText(account.Password);
			}
			else
			{
				client.OmsServerUrl = OmsServerUrl;
				client.UserId = User;
				client.Password = Password;
			}
			return client;
		}

		/// <summary>
		/// Splits on ';' and ',', drops empty entries and then trims each part, so "a; b,,c " gives
		/// ["a", "b", "c"]. A part made only of spaces, as in "a; ;b", survives the split and is
		/// added as an empty string.
		/// </summary>
		private string[] SplitRecipients(string recipients)
		{
			List<string> result = new List<string>();
			foreach (string recipient in recipients.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				result.Add(recipient.Trim());
			}
			return result.ToArray();
		}

		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "SendSmsOfficeMobileService";
		}
}
}
