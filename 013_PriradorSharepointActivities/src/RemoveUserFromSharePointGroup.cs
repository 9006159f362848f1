/*
 * Removes one or more users from a named SharePoint group as a workflow step. Execute runs a
 * license check, stores the execution context, and runs CreateExt with elevated privileges, then
 * logs and rethrows any failure. CreateExt selects the site URL, requires the group to exist, and
 * turns the UserName entries into account names using UserResolver and
 * SharePointAccountHelper.ResolveAccountName. It then removes each entry that matches a site user.
 * Entries that match no user are skipped without an error.
 */
namespace Prirador.Sharepoint.Activities
{
  using System;
  using System.Collections;
  using System.ComponentModel;
  using System.ComponentModel.Design;
  using Microsoft.SharePoint.WorkflowActions;
  using System.Workflow.ComponentModel;
  using System.Workflow.ComponentModel.Compiler;
  using System.Workflow.ComponentModel.Design;
  using System.Workflow.ComponentModel.Serialization;
  using System.Workflow.Runtime;
  using System.ComponentModel.Design.Serialization;
  using Microsoft.SharePoint;
  using ZaltaVex.Licensing.v3;
  using Prirador.Sharepoint.Activities.Net.SharePoint;
  using Prirador.Sharepoint.Activities.Utils;
  using Microsoft.SharePoint.Utilities;

  [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
  public class RemoveUserFromSharePointGroup : BaseSharepointActivity
  {
    #region Properties
    [Browsable(true)]
    [Description("Current SharePoint Site")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [ValidationOption(ValidationOption.Required)]
    public WorkflowContext __Context
    {
      get
      {
        return ((WorkflowContext)(base.GetValue(RemoveUserFromSharePointGroup.__ContextProperty)));
      }
      set
      {
        base.SetValue(RemoveUserFromSharePointGroup.__ContextProperty, value);
      }
    }

    /// <summary>
    /// Holds the raw entries that UserResolver.ResolveUserNames turns into the names processed in
    /// CreateExt.
    /// </summary>
    [Description("The name of the users")]
    [ValidationOption(ValidationOption.Required)]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public System.Collections.ArrayList UserName
    {
      get
      {
        return ((ArrayList)(base.GetValue(RemoveUserFromSharePointGroup.UserNameProperty)));
      }
      set
      {
        base.SetValue(RemoveUserFromSharePointGroup.UserNameProperty, value);
      }
    }

    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [Description("Name of the SharePoinr group")]
    [ValidationOption(ValidationOption.Required)]
    public string GroupName
    {
      get
      {
        return ((string)(base.GetValue(RemoveUserFromSharePointGroup.GroupNameProperty)));
      }
      set
      {
        base.SetValue(RemoveUserFromSharePointGroup.GroupNameProperty, value);
      }
    }

    [Description("The URL of the site collection to which the user account is being added")]
    [ValidationOption(ValidationOption.Required)]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue("")]
    public string SiteWebUrl
    {
      get
      {
        return ((string)(base.GetValue(RemoveUserFromSharePointGroup.SiteWebUrlProperty)));
      }
      set
      {
        base.SetValue(RemoveUserFromSharePointGroup.SiteWebUrlProperty, value);
      }
    }
	#endregion

    public RemoveUserFromSharePointGroup()
    {
      this.InitializeComponent();
    }

    protected override
    ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
    {
      VLicense _val = new VLicense();
      // When the license check fails, the activity closes without removing anyone.
      if (!_val.CheckLicense(this, executionContext, true))
          return ActivityExecutionStatus.Closed;
      try
      {
        // Cleared in the finally block, so the context lives only while the elevated delegate
        // runs.
        ExecutionContext = executionContext;
        SPSecurity.RunWithElevatedPrivileges(CreateExt);
      }
      catch (Exception ex)
      {
        System.Diagnostics.Trace.WriteLine(ex.ToString());
        LogException(ex);
        throw;
      }
      finally
      {
        ExecutionContext = null;
      }
      return base.Execute(executionContext);
    }

    private void CreateExt()
    {
      // This fails before any site is opened. Execute catches the exception, traces and logs it,
      // and rethrows it.
      if (GroupName == null)
      {
        throw new ArgumentNullException("GroupName");
      }
      string url = __Context.Web.Url;
      if (!string.IsNullOrEmpty(SiteWebUrl))
      {
        url = SiteWebUrl;
      }
      using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, url))
      {
        using (SPWeb web = site.OpenWeb())
        {
          // A missing group is an error here, not a silent no-op. GroupExists also returns false
          // for a name longer than 255 characters.
          if (!SharePointAccountHelper.GroupExists(web.SiteGroups, GroupName))
          {
              throw new SPException("The specified group '" + (GroupName??"[Null]") + "' does not exist.");
          }

          var userNameArray = Utils.UserResolver.ResolveUserNames(__Context, UserName);
          foreach (string str in userNameArray)
            {
              string current = str.Trim();
              current = Prirador.Sharepoint.Activities.Net.SharePoint.SharePointAccountHelper.ResolveAccountName(current,
                web.Site.WebApplication);
              // The group is looked up again for each entry, inside the loop.
              SPGroup group = web.SiteGroups[GroupName];
              {
                SPUser siteUser = null;
                try
                {
                  // An SPException from the AllUsers indexer is treated as "not found", so
                  // siteUser stays null and the entry is skipped.
                  siteUser = web.AllUsers[current];
                }
                catch (SPException)
                {
                }
                if (siteUser != null)
                {
                  // Unsafe updates are enabled only around RemoveUser and Update. The finally
                  // block turns them off again even if the removal throws.
                  web.AllowUnsafeUpdates = true;
                  try
                  {
                    group.RemoveUser(siteUser);
                    group.Update();
                  }
                  finally
                  {
                    web.AllowUnsafeUpdates = false;
                  }
                }
              }
            }
        }
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    private void InitializeComponent()
    {
      this.Name = "RemoveUserFromSharePointGroup";
    }

    /// <summary>
    /// Storage for the designer-bound properties. Only SiteWebUrl has a registered default, which
    /// is the empty string, so the current web's URL is used unless it is set.
    /// </summary>
    public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(RemoveUserFromSharePointGroup));
    public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(ArrayList), typeof(RemoveUserFromSharePointGroup));
    public static readonly DependencyProperty GroupNameProperty = DependencyProperty.Register("GroupName", typeof(string), typeof(RemoveUserFromSharePointGroup));
    public static readonly DependencyProperty SiteWebUrlProperty = DependencyProperty.Register("SiteWebUrl", typeof(string), typeof(RemoveUserFromSharePointGroup), new PropertyMetadata(string.Empty));
  }
}
