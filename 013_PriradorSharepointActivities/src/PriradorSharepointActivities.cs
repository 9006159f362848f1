/*
 * Five workflow activities for SharePoint: activate a feature, append an item to an ArrayList,
 * queue a permission change on a list item, record a group in a web's associated-groups property,
 * and add users to directory groups over LDAP. Each activity takes its inputs through dependency
 * properties that the workflow designer binds, and does its work in Execute. Four of them first
 * run a license check and close at once if it fails. Execute stores the execution context in the
 * base class for the duration of the work and clears it in a finally block. Failures are logged
 * and then rethrown to the runtime.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities
{
    #region

    /// <summary>
    /// The license check in Execute passes this instance to the licensing helper, so this attribute
    /// and that check belong together.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class ActivateSharePointFeature : BaseSharepointActivity
    {
        #region Properties

        /// <summary>
        /// Registering the property lets the designer bind the current workflow context; GetValue
        /// then returns the bound value at run time.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ActivateSharePointFeature));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("Current SharePoint Site"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ActivateSharePointFeature.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ActivateSharePointFeature.__ContextProperty, value);
            }
        }

        public static readonly DependencyProperty SiteUrlProperty = DependencyProperty.Register("SiteUrl", typeof(string), typeof(Prirador.Sharepoint.Activities.ActivateSharePointFeature));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("Url of the site"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string SiteUrl
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ActivateSharePointFeature.SiteUrlProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ActivateSharePointFeature.SiteUrlProperty, value);
            }
        }

        public static readonly DependencyProperty FeatureNameProperty = DependencyProperty.Register("FeatureName", typeof(string), typeof(Prirador.Sharepoint.Activities.ActivateSharePointFeature));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("Feature ID or Name"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string FeatureName
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ActivateSharePointFeature.FeatureNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ActivateSharePointFeature.FeatureNameProperty, value);
            }
        }

        /// <summary>
        /// Registered with a default of true, so an unbound Force re-activates a feature that is
        /// already active instead of leaving it alone.
        /// </summary>
        public static readonly DependencyProperty ForceProperty = DependencyProperty.Register("Force", typeof(System.Boolean), typeof(Prirador.Sharepoint.Activities.ActivateSharePointFeature), new PropertyMetadata(true));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("Activates a feature. This causes any custom code associated with the feature to rerun."), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool Force
        {
            get
            {
                return ((bool)(base.GetValue(Prirador.Sharepoint.Activities.ActivateSharePointFeature.ForceProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ActivateSharePointFeature.ForceProperty, value);
            }
        }
        #endregion

        public ActivateSharePointFeature()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs in this order: license check, store the execution context, activate the feature
        /// with elevated privileges, clear the context, then hand off to the base Execute for the
        /// returned status.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // The instance and context are passed so the check can inspect or log against this
            // activity; a false result skips all work below.
            bool o = new VLicense().CheckLicense(this, executionContext, true);

            // Returning Closed reports the activity as finished, so the workflow continues even
            // though no feature was activated.
            if (!o) { return ActivityExecutionStatus.Closed; }

           
            try
            {
                // Set before the work runs, so the base class's logging helpers can reach the
                // context while ActivateFeature executes.
                ExecutionContext = executionContext;
                // The work is passed as a delegate, because the elevated identity applies only
                // while that delegate runs.
                SPSecurity.RunWithElevatedPrivileges(this.ActivateFeature);
            }
            catch (Exception ex)
            {
                // The trace output and the base-class log each record the full exception, and the
                // rethrow then faults the activity instead of closing it.
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                // Cleared in finally so the context is not kept after Execute returns, whether or
                // not the work threw.
                ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }

        /// <summary>
        /// Resolves the target web from SiteUrl, turns FeatureName into a feature ID, looks up the
        /// farm-level definition, and adds the feature to the collection that matches the
        /// definition's scope.
        /// </summary>
        private void ActivateFeature()
        {
            string siteUrl = SiteUrl;
            // A null or empty SiteUrl falls back to the URL of the web the workflow runs in.
            if (string.IsNullOrEmpty(siteUrl))
                siteUrl = __Context.Web.Url;

            // Both the site and the web are disposed when the block ends, including when an
            // exception is thrown inside it.
            using (var spSite = SetUserToken.OpenSiteAsUser(__Context.Web, this, siteUrl))
                using (var spWeb = spSite.OpenWeb())
                {
                    // FeatureName may hold either an ID or a name; the helper returns Guid.Empty
                    // when it cannot resolve either form.
                    var featureId = Prirador.Sharepoint.Activities.Utils.FeatureHelper.ResolveFeatureId(FeatureName);

                    // The exception carries the parameter name "FeatureName" and reaches the catch
                    // in Execute, where it is logged and rethrown.
                    if (featureId == Guid.Empty)
                        throw new ArgumentException("Couldn't find '" + FeatureName + "' feature", "FeatureName");

                    // The definition is looked up in the local farm, and its Scope then decides
                    // which collection receives the feature.
                    var featureDefn = SPFarm.Local.FeatureDefinitions[featureId];
                    // Both the site and the web are passed, so the helper can return the
                    // collection for either scope.
                    var features = Prirador.Sharepoint.Activities.Utils.FeatureHelper.GetFeatureCollection(spSite, spWeb, featureDefn.Scope);
                    // Force comes from the dependency property, which defaults to true.
                    features.Add(featureDefn.Id, Force);
                }
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ActivateSharePointFeature";
        }
    }
    #endregion
}

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Appends one bound object to a bound ArrayList, which lets later activities in the same
    /// workflow read the grown list.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class AddArrayItem : BaseSharepointActivity
    {
        #region Properties

        public static readonly DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.AddArrayItem));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("Current SharePoint Site"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.AddArrayItem.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddArrayItem.__ContextProperty, value);
            }
        }

        /// <summary>
        /// The list is changed in place, so every other property bound to the same ArrayList
        /// instance sees the added item.
        /// </summary>
        public static readonly DependencyProperty ArrayProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Array", typeof(ArrayList), typeof(Prirador.Sharepoint.Activities.AddArrayItem));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("The output result"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public ArrayList Array
        {
            get
            {
                return ((ArrayList)(base.GetValue(Prirador.Sharepoint.Activities.AddArrayItem.ArrayProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddArrayItem.ArrayProperty, value);
            }
        }

        public static readonly DependencyProperty ArrayItemProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ArrayItem", typeof(object), typeof(Prirador.Sharepoint.Activities.AddArrayItem));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("The Object to be added to the end of the ArrayList. "), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public object ArrayItem
        {
            get
            {
                return (base.GetValue(Prirador.Sharepoint.Activities.AddArrayItem.ArrayItemProperty));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddArrayItem.ArrayItemProperty, value);
            }
        }

        #endregion

        public AddArrayItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Same order as the other activities: license check, store the context, do the work, log
        /// and rethrow on failure, clear the context, defer to the base Execute.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {

            bool o = new VLicense().CheckLicense(this, executionContext, true);

            if (!o) { return ActivityExecutionStatus.Closed; }

            try
            {
                ExecutionContext = executionContext;
                // Appends to the end of the list, and duplicates are allowed. A null Array throws
                // here, and the exception is logged and rethrown.
                Array.Add(ArrayItem);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "AddArrayItem";
        }
    }

}

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Builds a permission request for one list item and queues it on the workflow's work batch, so
    /// the change is applied when the batch is committed rather than inside Execute.
    /// </summary>
    public class AddPermissionAssignment : BaseSharepointActivity
    {
        #region Properties

        public static DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.AddPermissionAssignment));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("Context"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.AddPermissionAssignment.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddPermissionAssignment.__ContextProperty, value);
            }
        }

        public static DependencyProperty ListIdProperty = DependencyProperty.Register("ListId", typeof(string), typeof(Prirador.Sharepoint.Activities.AddPermissionAssignment));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("ListId"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ListId
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.AddPermissionAssignment.ListIdProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddPermissionAssignment.ListIdProperty, value);
            }
        }

        public static DependencyProperty ListItemProperty = DependencyProperty.Register("ListItem", typeof(int), typeof(Prirador.Sharepoint.Activities.AddPermissionAssignment));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("ListItem"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int ListItem
        {
            get
            {
                return ((int)(base.GetValue(Prirador.Sharepoint.Activities.AddPermissionAssignment.ListItemProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddPermissionAssignment.ListItemProperty, value);
            }
        }

        public static DependencyProperty PermissionLevelProperty = DependencyProperty.Register("PermissionLevel", typeof(string), typeof(Prirador.Sharepoint.Activities.AddPermissionAssignment));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("PermissionLevel"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string PermissionLevel
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.AddPermissionAssignment.PermissionLevelProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddPermissionAssignment.PermissionLevelProperty, value);
            }
        }

        public static DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(Prirador.Sharepoint.Activities.AddPermissionAssignment));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("UserName"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string UserName
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.AddPermissionAssignment.UserNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddPermissionAssignment.UserNameProperty, value);
            }
        }

        /// <summary>
        /// Defaults to true. The flag picks which of two request operations is queued in Execute.
        /// </summary>
        public static readonly DependencyProperty OverrideCurrentPermissionsProperty = DependencyProperty.Register("OverrideCurrentPermissions", typeof(System.Boolean), typeof(Prirador.Sharepoint.Activities.AddPermissionAssignment), new PropertyMetadata(true));

        [DefaultValue(true)]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("PermissionLevel"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool OverrideCurrentPermissions
        {
            get
            {
                return ((bool)(base.GetValue(Prirador.Sharepoint.Activities.AddPermissionAssignment.OverrideCurrentPermissionsProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddPermissionAssignment.OverrideCurrentPermissionsProperty, value);
            }
        }

        #endregion
        public AddPermissionAssignment()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs no license check and does not call the base Execute. It returns Closed directly
        /// once the request is queued.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            try
            {
                ExecutionContext = executionContext;
                // Only UserName is checked for null up front; the other inputs fail, if at all, in
                // the conversions below.
                if (UserName == null)
                    throw new ArgumentNullException("UserName");
                // The request bundles every value the committer needs, so it does not depend on
                // this activity once Execute has returned.
                var request = new Prirador.Sharepoint.Activities.Permissions.PermissionRequest();

                // True selects Level1 and false selects Level2; these are the only two operations
                // this activity queues.
                if (OverrideCurrentPermissions)
                {
                    request.Operation = Prirador.Sharepoint.Activities.Permissions.PermissionLevel.Level1;
                }
                else
                {
                    request.Operation = Prirador.Sharepoint.Activities.Permissions.PermissionLevel.Level2;
                }
                request.ItemId = ListItem;
                // ListId must be a GUID string. A null or malformed value makes the Guid
                // constructor throw, and the error is logged and rethrown.
                request.ListId = new Guid(ListId);
                // The site and web IDs come from the workflow context, so the request always
                // targets the web the workflow runs in.
                request.SiteId = __Context.Site.ID;
                request.WebId = __Context.Web.ID;
                request.User = UserName;
                request.PermissionLevel = PermissionLevel;
                // The committer is passed together with the request, so the runtime calls it when
                // it commits this batch; nothing is written to SharePoint at this point.
                WorkflowEnvironment.WorkBatch.Add(Prirador.Sharepoint.Activities.Permissions.PermissionRequestCommitter.Instance, request);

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
            // Closed is returned even though the queued change has not yet been committed.
            return ActivityExecutionStatus.Closed;
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "AddPermissionAssignment";
        }
    }
}
namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Adds a SharePoint group's ID to the target web's "vti_associategroups" property, which holds
    /// a semicolon-separated list of group IDs.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class AddSharePointGroupToQuickLaunch : BaseSharepointActivity
    {
        #region Properties

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.AddSharePointGroupToQuickLaunch));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("Current SharePoint Site"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.AddSharePointGroupToQuickLaunch.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddSharePointGroupToQuickLaunch.__ContextProperty, value);
            }
        }

        public static readonly DependencyProperty GroupNameProperty = DependencyProperty.Register("GroupName", typeof(System.String), typeof(Prirador.Sharepoint.Activities.AddSharePointGroupToQuickLaunch));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("Name of the SharePoinr group"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string GroupName
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.AddSharePointGroupToQuickLaunch.GroupNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddSharePointGroupToQuickLaunch.GroupNameProperty, value);
            }
        }

        /// <summary>
        /// Registered with an empty-string default, which the work method treats as "use the
        /// current web".
        /// </summary>
        public static readonly DependencyProperty SiteWebUrlProperty = DependencyProperty.Register("SiteWebUrl", typeof(string), typeof(Prirador.Sharepoint.Activities.AddSharePointGroupToQuickLaunch), new PropertyMetadata(string.Empty));

        [DefaultValue("")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("The URL of the site collection to which the user account is being added"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string SiteWebUrl
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.AddSharePointGroupToQuickLaunch.SiteWebUrlProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddSharePointGroupToQuickLaunch.SiteWebUrlProperty, value);
            }
        }

        #endregion

        public AddSharePointGroupToQuickLaunch()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
             
            bool o = new VLicense().CheckLicense(this, executionContext, true);

            if (!o) 
            { 
                return ActivityExecutionStatus.Closed; 
            }

            try
            {
                ExecutionContext = executionContext;
                // The group lookup, the property update and the Update call all run inside the
                // elevated delegate.
                SPSecurity.RunWithElevatedPrivileges(this.AddGroupToQuickLaunch);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }

        /// <summary>
        /// Finds the group by name, reads the web's associated-group ID list, returns early if the
        /// ID is already there, and otherwise appends the ID and saves the web.
        /// </summary>
        private void AddGroupToQuickLaunch()
        {


            // Starts from the current web's URL and is replaced only when SiteWebUrl is non-empty.
            string siteWebUrl = __Context.Web.Url;
            if (!string.IsNullOrEmpty(SiteWebUrl))
            {
                siteWebUrl = SiteWebUrl;
            }

            // The site is opened through the helper for the chosen URL, and the web and site are
            // disposed at the end of the block.
            using (var spSite = SetUserToken.OpenSiteAsUser(__Context.Web, this, siteWebUrl))
                using (var spWeb = spSite.OpenWeb())
                {
                    SPGroup group = null;

                    // If the name lookup throws an ArgumentException, group stays null and the
                    // check below reports the missing group.
                    try
                    {
                        group = spWeb.SiteGroups[GroupName];
                    }
                    catch (ArgumentException)
                    {
                    }

                    // A null GroupName is shown as "[Null]" in the message, so the message itself
                    // never contains an empty quoted name.
                    if (group == null)
                    {
                        throw new SPException("The specified group '" + (GroupName ?? "[Null]") + "' does not exist.");
                    }

                    // The "as string" cast yields null when the property is absent or not a
                    // string, and that case goes to the else branch below.
                    string query = spWeb.AllProperties["vti_associategroups"] as string;

                    // Example: with "3;5;x" stored and group ID 7, the loop finds no match and the
                    // value becomes "3;5;x;7"; with group ID 5 the method returns and nothing is
                    // written.
                    if (!string.IsNullOrEmpty(query))
                    {
                        var ids = query.Split(new char[] {';'});

                        foreach (var i in ids)
                        {
                            int id;

                            // Entries that do not parse as integers, such as "x" or blanks from
                            // ";;", are skipped and are not removed from the stored value.
                            if (int.TryParse(i, out id))
                            {
                                if (id == group.ID)
                                    return;
                            }
                        }

                        // The new ID is appended to the existing string as it stands, so entries
                        // already stored are kept unchanged.
                        query = query + ";" + group.ID.ToString();
                    }
                    else
                    {
                        // With no list stored yet, the property holds just this group's ID, for
                        // example "7".
                        query = group.ID.ToString();
                    }

                    spWeb.AllProperties["vti_associategroups"] = query;
                    // Update persists the changed AllProperties entry; without it the new value
                    // would stay only on this in-memory web object.
                    spWeb.Update();

                    // Logged only when the ID was actually added, because the duplicate case
                    // returns before reaching this line.
                    LogComment(string.Format("The '{0}' has been added to Quick Launch", GroupName));
                }

        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "AddSharePointGroupToQuickLaunch";
        }
    }

}
namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Adds each resolved user to one or more directory groups over LDAP, taking the domain from
    /// Domain or from the user name's form and the credentials from a preceding
    /// SetActiveDirectoryAuthentication activity if there is one.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class AddUserToGroupAD : BaseSharepointActivity
    {
        #region Properties

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.AddUserToGroupAD));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("Current SharePoint Site"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.AddUserToGroupAD.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddUserToGroupAD.__ContextProperty, value);
            }
        }

        public static readonly DependencyProperty DomainProperty = DependencyProperty.Register("Domain", typeof(System.String), typeof(Prirador.Sharepoint.Activities.AddUserToGroupAD));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("Domain"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Domain
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.AddUserToGroupAD.DomainProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddUserToGroupAD.DomainProperty, value);
            }
        }

        /// <summary>
        /// Despite the name this is a list, and UserResolver expands it into the individual names
        /// processed in the loop.
        /// </summary>
        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(System.Collections.ArrayList), typeof(Prirador.Sharepoint.Activities.AddUserToGroupAD));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("User Name"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public System.Collections.ArrayList UserName
        {
            get
            {
                return ((System.Collections.ArrayList)(base.GetValue(Prirador.Sharepoint.Activities.AddUserToGroupAD.UserNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddUserToGroupAD.UserNameProperty, value);
            }
        }

        public static readonly DependencyProperty GroupPathProperty = DependencyProperty.Register("GroupPath", typeof(System.String), typeof(Prirador.Sharepoint.Activities.AddUserToGroupAD));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), Description("Group Path"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string GroupPath
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.AddUserToGroupAD.GroupPathProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.AddUserToGroupAD.GroupPathProperty, value);
            }
        }

        #endregion

        public AddUserToGroupAD()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Same sequence as the other licensed activities, with the directory work run inside
        /// RunWithElevatedPrivileges.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {

            bool o = new VLicense().CheckLicense(this, executionContext, true);

            if (!o) 
          { 
              return ActivityExecutionStatus.Closed; 
          }

            try
            {
                ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(this.AddUsersToGroups);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }
        /// <summary>
        /// For each resolved name: trim it, work out the user and domain parts, split GroupPath
        /// into group paths, and add the user to each group, using explicit credentials when a
        /// SetActiveDirectoryAuthentication activity comes before this one.
        /// </summary>
        private void AddUsersToGroups()
        {

          

            string userName;
            // The workflow context is passed along with the bound list, so the resolver can look
            // names up against the current site.
            var usernames = Prirador.Sharepoint.Activities.Utils.UserResolver.ResolveUserNames(__Context, UserName);

            foreach (string username in usernames)
            {
                // Blank names, after trimming, are skipped without being logged.
                userName = username.Trim();
                if (string.IsNullOrEmpty(userName))
                    continue;

                // Reset for each user so a domain taken from one name does not carry over to the
                // next.
                var domain = Domain;

                if (userName.Contains("@"))
                {
                    if (string.IsNullOrEmpty(domain))
                        domain = userName.Substring(userName.IndexOf('@') + 1);

                    userName = userName.Substring(0, userName.IndexOf('@'));
                }
                else if (userName.Contains("\\"))
                {
                    if (string.IsNullOrEmpty(domain))
                        domain = userName.Substring(0, userName.IndexOf('\\'));

                    userName = userName.Substring(userName.IndexOf('\\') + 1);
                }

                // Evaluated once per user, so the same group list is used for every user in the
                // loop.
                var groupPath = ProcessStringField(GroupPath);

                // Example: "GroupA; GroupB;;" becomes "GroupA" and " GroupB", because empty
                // entries are dropped; each entry is trimmed below.
                var groupPaths = groupPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var path in groupPaths)
                {
                    var pathToGroup = path.Trim();
                    // Searched for on every path. A null result means no credentials are passed
                    // and the directory calls run under the elevated process identity.
                    var dAuth = SetActiveDirectoryAuthentication.FindPreceding(this);

                    if (dAuth != null)
                    {
                        var groupLdapPath = Prirador.Sharepoint.Activities.Net.Ldap.LdapDirectory.GetGroupPath(string.Format("LDAP://{0}", domain), pathToGroup, dAuth.UserName, dAuth.Password);

                        LogComment(string.Format("Adding member '{2}' to '{1}' group in '{0}' domain", string.Format("LDAP://{0}", domain), groupLdapPath, userName));
                        Prirador.Sharepoint.Activities.Net.Ldap.LdapDirectory.AddUserToGroup(string.Format("LDAP://{0}", domain), groupLdapPath, userName, dAuth.UserName, dAuth.Password);

                    }
                    else
                    {
                        // The same lookup as above, with null credentials.
                        var groupLdapPath = Prirador.Sharepoint.Activities.Net.Ldap.LdapDirectory.GetGroupPath(string.Format("LDAP://{0}", domain), pathToGroup, null, null);

                        LogComment(string.Format("Adding member '{2}' to '{1}' group in '{0}' domain", string.Format("LDAP://{0}", domain), groupLdapPath, userName));
                        // The credential-less overload is used here, so both branches add the
                        // member the same way apart from authentication.
                        Prirador.Sharepoint.Activities.Net.Ldap.LdapDirectory.AddUserToGroup(string.Format("LDAP://{0}", domain), groupLdapPath, userName);

                    }

                    // Written after each group, so one user added to two groups logs this line
                    // twice. An exception from the directory calls skips it and ends the whole
                    // loop.
                    LogComment("Member has been added");
                }
            }
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "AddUserToGroupAD";
        }
    }
}
