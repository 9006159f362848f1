/*
 * Workflow activity that does no work of its own but carries a user name for the activities placed
 * after it in the same parent. Its static helpers find the nearest preceding SetUserToken sibling,
 * resolve its user name in a web, and open an SPSite with that user's token. When no name is
 * given, they fall back to a site opened without a token. The other activities call OpenSiteAsUser
 * from inside their elevated blocks and dispose the returned site.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using System.Workflow.ComponentModel;
using System.Workflow.Activities;
using System.Workflow.ComponentModel.Compiler;
using Prirador.Sharepoint.Activities.Utils;

namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class SetUserToken : BaseSharepointActivity
	{
		public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(SetUserToken));

		[Description("Current SharePoint Site")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public WorkflowContext __Context
		{
			get { return (WorkflowContext)GetValue(__ContextProperty); }
			set { SetValue(__ContextProperty, value); }
		}

		public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SetUserToken));

		[Description("The user name to use when authenticating the client")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string UserName
		{
			get { return (string)GetValue(UserNameProperty); }
			set { SetValue(UserNameProperty, value); }
		}

		public SetUserToken()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Only closes the activity. UserName is read later by sibling activities through
		/// FindPrecedingSetUserToken.
		/// </summary>
		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			return base.Execute(executionContext);
		}

		/// <summary>
		/// Scans only the direct siblings in currentActivity's parent and stops at currentActivity
		/// itself, so the last SetUserToken before it wins. Tokens nested deeper or placed after it
		/// are ignored, and an activity with no parent gets null.
		/// </summary>
		internal static SetUserToken FindPrecedingSetUserToken(Activity currentActivity)
		{

			var current = currentActivity;
			if (current == null || current.Parent == null)
			{
				return null;
			}

			SetUserToken found = null;
			foreach (Activity activity in current.Parent.Activities)
			{
				if (activity == current)
				{
					break;
				}
				var setUserToken = activity as SetUserToken;
				if (setUserToken != null)
				{
					found = setUserToken;
				}
			}
			return found;
		}

		internal static SPUser ResolveUser(SPWeb web, Activity currentActivity)
		{
			if (web == null)
			{
				throw new ArgumentNullException("web");
			}
			if (currentActivity == null)
			{
				throw new ArgumentNullException("currentActivity");
			}
			var tokenActivity = FindPrecedingSetUserToken(currentActivity);
			if (tokenActivity == null || string.IsNullOrEmpty(tokenActivity.UserName))
			{
				return null;
			}
			try
			{
				// Any exception from the lookup is caught and turned into null, which
				// OpenSiteAsUser then reports as an unresolved user.
				return UserResolver.FindUser(web, tokenActivity.UserName);
			}
			catch (Exception)
			{
				
			}

			return null;
		}

		internal static SPSite OpenSiteAsUser(SPWeb web, Activity currentActivity, string requestUrl)
		{
			if (web == null)
			{
				throw new ArgumentNullException("web");
			}
			if (currentActivity == null)
			{
				throw new ArgumentNullException("currentActivity");
			}
			if (requestUrl == null)
			{
				throw new ArgumentNullException("requestUrl");
			}
			// There are three outcomes. A resolved user opens the site with that user's token. A
			// name that resolves to nothing throws. No SetUserToken, or an empty name, opens a
			// site without a token, which inside RunWithElevatedPrivileges runs as the elevated
			// account. The caller owns the returned SPSite and must dispose it.
			var user = ResolveUser(web, currentActivity);
			if (user == null)
			{
				var tokenActivity = FindPrecedingSetUserToken(currentActivity);
				if (tokenActivity != null && !string.IsNullOrEmpty(tokenActivity.UserName))
				{
					throw new InvalidOperationException(string.Format("Could not resolve user '{0}'.", tokenActivity.UserName));
				}
				return new SPSite(requestUrl);
			}
			return new SPSite(requestUrl, user.UserToken);
			
		}

		[System.Diagnostics.DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "SetUserToken";
		}
	}
}
