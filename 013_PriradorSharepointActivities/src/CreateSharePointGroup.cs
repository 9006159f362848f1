/*
 * Creates a SharePoint site group from the activity's bound properties, grants it permission
 * levels, adds members and, when AddToGroupQuickLaunch is set, appends its ID to the web's
 * vti_associategroups property. Execute checks the license, stores the execution context for the
 * base class's logging helpers and runs CreateGroup with elevated privileges, clearing the context
 * afterwards on every path. CreateGroup validates the name, opens the target web through
 * SetUserToken.OpenSiteAsUser, resolves the owner with FindGroupOwner, adds the group, binds role
 * definitions and then adds members. ParseAssociatedGroupIds and FormatAssociatedGroupIds read and
 * rewrite the semicolon-separated ID list. Any exception is logged and rethrown so the workflow
 * sees the failure.
 */
namespace Prirador.Sharepoint.Activities
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Globalization;
	using System.Linq;
	using System.ServiceModel;
	using System.ServiceModel.Channels;
	using System.Text;
	using System.Workflow.ComponentModel;
	using System.Workflow.ComponentModel.Compiler;
	using System.Workflow.Activities;
	using System.Workflow.ComponentModel.Design;
	using System.Workflow.Runtime;
	
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
	using Microsoft.SharePoint.WorkflowActions;
	using System.Diagnostics;
	using System.Text.RegularExpressions;
	using Prirador.Sharepoint.Activities.Net.SharePoint;
	using Prirador.Sharepoint.Activities.Utils;
	using ZaltaVex.Licensing.v3;
	
	[System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class CreateSharePointGroup : BaseSharepointActivity
{
	private SPUser currentUser;

	#region Dependency properties
	
	/// <summary>
	/// The __ Context property
	/// </summary>

	[Browsable(true), Description("Current SharePoint Site"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
	public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context		
	{
		get		
		{
			return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(__ContextProperty)));
		}
		set		
		{
			base.SetValue(__ContextProperty, value);
		}
	}
	/// <summary>
	/// Registered without metadata, so it is null unless bound; CreateGroup reads __Context.Web for
	/// the default URL and for opening the site, so it must be set.
	/// </summary>
	public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(CreateSharePointGroup));

			/// <summary>
			/// The Group Name dependency property.
			/// </summary>
		[Description("The name of the group")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string GroupName
		{
			get
			{
				return ((string)(base.GetValue(GroupNameProperty)));
			}
			set
			{
				base.SetValue(GroupNameProperty, value);
			}
		}
		/// <summary>
		/// Must be non-empty and free of the characters rejected by ValidateGroupName; the same
		/// value is used afterwards to fetch the new group back from SiteGroups.
		/// </summary>
		public static readonly DependencyProperty GroupNameProperty = DependencyProperty.Register("GroupName", typeof(String), typeof(CreateSharePointGroup));

			/// <summary>
			/// The Group Owner dependency property.
			/// </summary>
		[Description("Existing SharePoint user to be assigned as owner of new group")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string GroupOwner
		{
			get
			{
				return ((string)(base.GetValue(GroupOwnerProperty)));
			}
			set
			{
				base.SetValue(GroupOwnerProperty, value);
			}
		}
		/// <summary>
		/// Either the name of an existing site group or a user string passed to UserResolver; when
		/// empty, FindGroupOwner falls back to the web's author.
		/// </summary>
		public static readonly DependencyProperty GroupOwnerProperty = DependencyProperty.Register("GroupOwner", typeof(String), typeof(CreateSharePointGroup));

			/// <summary>
			/// The Group Permission Level dependency property.
			/// </summary>
		[Description("Permissions to be granted to the new group")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string GroupPermissionLevel
		{
			get
			{
				return ((string)(base.GetValue(GroupPermissionLevelProperty)));
			}
			set
			{
				base.SetValue(GroupPermissionLevelProperty, value);
			}
		}
		/// <summary>
		/// Role definition names separated by commas or semicolons, so "Read; Contribute" yields
		/// two bindings; an empty value skips permission assignment entirely.
		/// </summary>
		public static readonly DependencyProperty GroupPermissionLevelProperty = DependencyProperty.Register("GroupPermissionLevel", typeof(String), typeof(CreateSharePointGroup));

			/// <summary>
			/// The Site Web Url dependency property.
			/// </summary>
		[Description("The URL of the site collection where the group is being created."), DefaultValue(""), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
		public string SiteWebUrl
		{
			get
			{
				return ((string)(base.GetValue(SiteWebUrlProperty)));
			}
			set
			{
				base.SetValue(SiteWebUrlProperty, value);
			}
		}
		/// <summary>
		/// Defaults to "", which makes CreateGroup use the workflow's current web URL instead.
		/// </summary>
		public static readonly DependencyProperty SiteWebUrlProperty = DependencyProperty.Register("SiteWebUrl", typeof(System.String), typeof(CreateSharePointGroup), new PropertyMetadata(""));

			/// <summary>
			/// The Members dependency property.
			/// </summary>
		[Description("The members of group")]
		[Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
		public string Members
		{
			get
			{
				return ((string)(base.GetValue(MembersProperty)));
			}
			set
			{
				base.SetValue(MembersProperty, value);
			}
		}
		/// <summary>
		/// Account names separated by commas, semicolons or line breaks; the value is passed
		/// through ProcessStringField before it is split.
		/// </summary>
		public static readonly DependencyProperty MembersProperty = DependencyProperty.Register("Members", typeof(System.String), typeof(CreateSharePointGroup));

			/// <summary>
			/// The Who Can View dependency property.
			/// </summary>
		[Description("Who can view"), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
		public System.Int32 WhoCanView
		{
			get
			{
				return ((System.Int32)(base.GetValue(WhoCanViewProperty)));
			}
			set
			{
				base.SetValue(WhoCanViewProperty, value);
			}
		}
		/// <summary>
		/// Default 0 sets OnlyAllowMembersViewMembership to true; any other value sets it to false.
		/// </summary>
		public static readonly DependencyProperty WhoCanViewProperty = DependencyProperty.Register("WhoCanView", typeof(System.Int32), typeof(CreateSharePointGroup), new PropertyMetadata(((System.Int32)(0))));

			/// <summary>
			/// The Who Can Edit dependency property.
			/// </summary>
		[Description("Who can edit"), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
		public System.Int32 WhoCanEdit
		{
			get
			{
				return ((System.Int32)(base.GetValue(WhoCanEditProperty)));
			}
			set
			{
				base.SetValue(WhoCanEditProperty, value);
			}
		}
		/// <summary>
		/// Any non-zero value sets AllowMembersEditMembership to true; the default 0 sets it to
		/// false.
		/// </summary>
		public static readonly DependencyProperty WhoCanEditProperty = DependencyProperty.Register("WhoCanEdit", typeof(System.Int32), typeof(CreateSharePointGroup), new PropertyMetadata(((System.Int32)(0))));

			/// <summary>
			/// The Group Description dependency property.
			/// </summary>
		[Description("Group description"), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
		public string GroupDescription
		{
			get
			{
				return ((string)(base.GetValue(GroupDescriptionProperty)));
			}
			set
			{
				base.SetValue(GroupDescriptionProperty, value);
			}
		}
		public static readonly DependencyProperty GroupDescriptionProperty = DependencyProperty.Register("GroupDescription", typeof(System.String), typeof(CreateSharePointGroup), new PropertyMetadata(""));

			/// <summary>
			/// The AddToGroupQuickLaunch dependency property.
			/// </summary>
		[Description("Add To Group Quick Launch"), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
		public bool AddToGroupQuickLaunch
		{
			get
			{
				return ((bool)(base.GetValue(AddToGroupQuickLaunchProperty)));
			}
			set
			{
				base.SetValue(AddToGroupQuickLaunchProperty, value);
			}
		}
		/// <summary>
		/// Default false leaves vti_associategroups untouched, although web.Update still runs.
		/// </summary>
		public static readonly DependencyProperty AddToGroupQuickLaunchProperty = DependencyProperty.Register("AddToGroupQuickLaunch", typeof(System.Boolean), typeof(CreateSharePointGroup), new PropertyMetadata(false));
		#endregion

		protected SPUser CurrentUser
		{
			get
			{
				return currentUser;
			}
			set
			{
				currentUser = value;
			}
		}

		public CreateSharePointGroup()
		{
			InitializeComponent();
		}

		/// <summary>
		/// If the license check fails, the activity closes without creating anything and without an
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
				// Set before the elevated call so the logging helpers used inside CreateGroup can
				// reach the context; the finally block resets it to null even when CreateGroup
				// throws.
				ExecutionContext = executionContext;
				SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(CreateGroup));
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				LogException(ex);
				// Rethrowing keeps the original exception so the workflow faults after it has been
				// traced and logged.
				throw;
			}
			finally
			{
				ExecutionContext = null;
			}

			return base.Execute(executionContext);
		}

		/// <summary>
		/// Runs first in CreateGroup, before any site is opened. A null or empty name throws
		/// ArgumentNullException. A name containing any of the 20 listed characters throws
		/// ArgumentOutOfRangeException, so "Sales/EU" fails on '/'.
		/// </summary>
		private void ValidateGroupName()
		{
			if (string.IsNullOrEmpty(GroupName))
			{
				throw new ArgumentNullException("GroupName", "The group name is empty");
			}

			char[] invalidChars = new char[] { '"', '/', '\\', '[', ']', ':', '|', '<', '>', '+', '=', ';', ',', '?', '*', '\'', '@', '\r', '\n', '\t' };
			if (GroupName.IndexOfAny(invalidChars) != -1)
			{
				throw new ArgumentOutOfRangeException("GroupName", "Your group name '" + GroupName + "' has one or more of the following invalid characters: \" / \\ [ ] : | < > + = ; , ? * ' @ \\r \\n \\t");
			}
		}

		private void CreateGroup()
		{
			ValidateGroupName();

			// The current web URL is the default and is replaced only by a non-empty SiteWebUrl.
			string siteUrl = __Context.Web.Url;
			if (!string.IsNullOrEmpty(SiteWebUrl))
			{
				siteUrl = SiteWebUrl;
			}

			using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, siteUrl))
			{
				using (SPWeb web = site.OpenWeb())
				{
					try
					{
						// Enabled for the writes below; the finally block turns it off again even
						// if a step throws.
						web.AllowUnsafeUpdates = true;

						SPMember owner = null;
						SPUser defaultUser = null;

						LogComment(string.Format("Creating '{0}' SharePoint group with '{2}' owner at '{1}'", GroupName, web.Url, GroupOwner));

						// An owner lookup failure is logged together with the string that was
						// searched and then rethrown, so no group is created.
						try
						{
							owner = FindGroupOwner(web, GroupOwner);
						}
						catch
						{
							LogErrorMessage("Could not find group owner by string '" + GroupOwner + "'");
							throw;
						}

						// The default user is passed as null; the group is then read back by name,
						// because its options and membership are set on the SPGroup object.
						web.SiteGroups.Add(GroupName, owner, defaultUser, ProcessStringField(GroupDescription));
						SPGroup group = web.SiteGroups[GroupName];
						group.OnlyAllowMembersViewMembership = WhoCanView == 0;
						group.AllowMembersEditMembership = WhoCanEdit != 0;

						if (!string.IsNullOrEmpty(GroupPermissionLevel))
						{
							LogComment(string.Format("Setting '{0}' permissions", GroupPermissionLevel));

							// All bindings are collected before any role assignment is added, so
							// an unknown role name aborts the step before the group receives any
							// permissions.
							SPRoleDefinitionBindingCollection bindings = new SPRoleDefinitionBindingCollection();
							SPRoleDefinitionCollection roleDefinitions = web.RoleDefinitions;

							foreach (string permission in GroupPermissionLevel.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
							{
								string roleName = permission.Trim();
								try
								{
									// A name missing from the collection makes the indexer throw;
									// the catch lists every existing role name in quotes, for
									// example ('Full Control', 'Read'), to make the log
									// actionable, then rethrows.
									SPRoleDefinition roleDefinition = roleDefinitions[roleName];
									bindings.Add(roleDefinition);
								}
								catch
								{
									StringBuilder availableRoles = new StringBuilder();
									foreach (SPRoleDefinition existing in roleDefinitions)
									{
										if (availableRoles.Length > 0)
										{
											availableRoles.Append(", ");
										}
										availableRoles.Append("'");
										availableRoles.Append(existing.Name);
										availableRoles.Append("'");
									}
									LogErrorMessage(string.Format("Could not find role definition '{0}' in the current collection ({1})", roleName, availableRoles));
									throw;
								}
							}

							// A value such as ";," splits into no entries, so no empty role
							// assignment is created.
							if (bindings.Count > 0)
							{
								SPRoleAssignment assignment = new SPRoleAssignment(group);
								assignment.ImportRoleDefinitionBindings(bindings);
								web.RoleAssignments.Add(assignment);
							}
						}

						// This is logged before members are added, so it means the group and its
						// permissions exist, not that membership is complete.
						LogComment(string.Format("SharePoint group '{0}' has been created at '{1}'", GroupName, siteUrl));

						string members = ProcessStringField(Members);
						// Each entry is trimmed, resolved against the web application by
						// SharePointAccountHelper and then looked up with UserResolver. An
						// exception on any member stops the loop before group.Update, while the
						// group itself already exists.
						foreach (string member in members.Split(new char[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
						{
							string accountName = member.Trim();
							accountName = SharePointAccountHelper.ResolveAccountName(accountName, web.Site.WebApplication);
							LogComment(string.Format("Adding '{1}' to SharePoint group '{0}'", GroupName, accountName));
							SPUser user = UserResolver.FindUser(web, accountName);
							group.AddUser(user);
							LogComment(string.Format("The '{1}' has been added to SharePoint group '{0}'", GroupName, accountName));
						}
						// Persists the view and edit flags and the added members.
						group.Update();

						if (AddToGroupQuickLaunch)
						{
							LogComment("Adding group to Quick Launch");
							// The property holds group IDs separated by semicolons; for example
							// "5;7" with a new group 12 becomes "5;7;12".
							string associatedGroups = web.AllProperties["vti_associategroups"] as string;
							List<int> groupIds;
							if (!string.IsNullOrEmpty(associatedGroups))
							{
								groupIds = ParseAssociatedGroupIds(associatedGroups);
							}
							else
							{
								groupIds = new List<int>();
							}
							groupIds.Add(group.ID);
							associatedGroups = FormatAssociatedGroupIds(groupIds);
							web.AllProperties["vti_associategroups"] = associatedGroups;
						}
						// Saves the web, including the changed property bag entry when Quick
						// Launch was requested.
						web.Update();
					}
					finally
					{
						web.AllowUnsafeUpdates = false;
					}
				}
			}
		}

		/// <summary>
		/// Splits on ';' and keeps only positive integers parsed with the invariant culture, in
		/// first-seen order and without repeats. Null or empty input returns an empty list. For
		/// example "3;;x;3;-1;8" gives [3, 8].
		/// </summary>
		internal static List<int> ParseAssociatedGroupIds(string value)
		{
			List<int> groupIds = new List<int>();
			if (!string.IsNullOrEmpty(value))
			{
				foreach (string part in value.Split(new char[] { ';' }))
				{
					int id;
					if (!string.IsNullOrEmpty(part)
						&& int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
						&& id > 0
						&& !groupIds.Contains(id))
					{
						groupIds.Add(id);
					}
				}
			}
			return groupIds;
		}

		/// <summary>
		/// Joins the IDs with ';' using the invariant culture and no trailing separator, so [3, 8,
		/// 12] gives "3;8;12" and an empty list gives "".
		/// </summary>
		private static string FormatAssociatedGroupIds(List<int> groupIds)
		{
			StringBuilder result = new StringBuilder();
			foreach (int id in groupIds)
			{
				if (result.Length > 0)
				{
					result.Append(';');
				}
				result.Append(id.ToString(CultureInfo.InvariantCulture));
			}
			return result.ToString();
		}

		/// <summary>
		/// A non-empty name is tried first as a site group; the indexer's exception is swallowed so
		/// the name can fall back to a user lookup. An empty name resolves the web author's login.
		/// The result can therefore be either a group or a user.
		/// </summary>
		private static SPMember FindGroupOwner(SPWeb web, string ownerName)
		{
			SPMember owner = null;
			if (!string.IsNullOrEmpty(ownerName))
			{
				try
				{
					owner = web.SiteGroups[ownerName];
				}
				catch (Exception)
				{
				}

				if (owner == null)
				{
					owner = UserResolver.FindUser(web, ownerName);
				}
			}
			else
			{
				string authorLogin = web.Author.LoginName;
				owner = UserResolver.FindUser(web, authorLogin);
			}
			return owner;
		}

		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "CreateSharePointGroup";
		}
}
}
