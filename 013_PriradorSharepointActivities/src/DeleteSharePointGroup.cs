/*
 * Removes a named SharePoint group from a site collection as one step of a workflow. Execute first
 * runs a license check, then stores the execution context in the inherited ExecutionContext and
 * runs DeleteExt with elevated privileges, clearing the context again in a finally block.
 * DeleteExt picks the target URL, opens that site through SetUserToken.OpenSiteAsUser, and removes
 * the group only if SharePointAccountHelper.GroupExists finds it. If the group is missing, nothing
 * is changed and no error is raised.
 */
namespace Prirador.Sharepoint.Activities
{
  using System;
  using System.Collections.Generic;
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
  using Microsoft.SharePoint.Utilities;

  [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
  public class DeleteSharePointGroup : BaseSharepointActivity
  {
    #region Properties
    [Description("Current SharePoint Site")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [ValidationOption(ValidationOption.Required)]
    [Browsable(true)]
    public WorkflowContext __Context
    {
      get
      {
        return ((WorkflowContext)(base.GetValue(DeleteSharePointGroup.__ContextProperty)));
      }
      set
      {
        base.SetValue(DeleteSharePointGroup.__ContextProperty, value);
      }
    }

    [Description("The name of the group")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [ValidationOption(ValidationOption.Required)]
    public string GroupName
    {
      get
      {
        return ((string)(base.GetValue(DeleteSharePointGroup.GroupNameProperty)));
      }
      set
      {
        base.SetValue(DeleteSharePointGroup.GroupNameProperty, value);
      }
    }

    /// <summary>
    /// Defaults to the empty string, and an empty value makes DeleteExt fall back to the URL of the
    /// workflow's current web.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [ValidationOption(ValidationOption.Required)]
    [Description("The URL of the site collection where the group is being deleted.")]
    [DefaultValue("")]
    [Browsable(true)]
    public string SiteWebUrl
    {
      get
      {
        return ((string)(base.GetValue(DeleteSharePointGroup.SiteWebUrlProperty)));
      }
      set
      {
        base.SetValue(DeleteSharePointGroup.SiteWebUrlProperty, value);
      }
    }
	#endregion

    public DeleteSharePointGroup()
    {
      this.InitializeComponent();
    }

    protected override
    ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
    {
        VLicense _val = new VLicense();
        // When the license check fails, the activity reports Closed at once and the group is left
        // untouched.
        if (!_val.CheckLicense(this, executionContext, true))
            return ActivityExecutionStatus.Closed;

      try
      {
        // The context is set before the elevated delegate runs, so code reached from it can use
        // it. The finally block clears it, so it is not kept after Execute returns, whether the
        // call succeeds or throws.
        ExecutionContext = executionContext;
        SPSecurity.RunWithElevatedPrivileges(DeleteExt);
      }
      catch (Exception ex)
      {
        System.Diagnostics.Trace.WriteLine(ex.ToString());
        LogException(ex);
        // The exception is rethrown after it is traced and logged, so the workflow still sees the
        // failure.
        throw;
      }
      finally
      {
        ExecutionContext = null;
      }
      return base.Execute(executionContext);
    }

    void DeleteExt()
    {
      // Example: if SiteWebUrl is "", the current web's URL is used; any non-empty value replaces
      // it.
      string url = __Context.Web.Url;
      if (!string.IsNullOrEmpty(SiteWebUrl))
      {
        url = SiteWebUrl;
      }
      using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, url))
      {
        using (SPWeb web = site.OpenWeb())
        {
          // GroupExists returns false for a null or empty name, a name longer than 255 characters,
          // or an empty group collection, so in those cases nothing is deleted and no exception is
          // thrown.
          if (SharePointAccountHelper.GroupExists(web.SiteGroups, GroupName))
          {
            web.SiteGroups.Remove(GroupName);
            // Update is called only when a removal actually happened.
            web.Update();
          }
        }
      }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    private void InitializeComponent()
    {
      this.Name = "DeleteSharePointGroup";
    }

    /// <summary>
    /// Dependency properties back the three designer-bound properties. Only SiteWebUrl has a
    /// registered default, which is the empty string.
    /// </summary>
    public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(DeleteSharePointGroup));
    public static readonly DependencyProperty GroupNameProperty = DependencyProperty.Register("GroupName", typeof(string), typeof(DeleteSharePointGroup));
    public static readonly DependencyProperty SiteWebUrlProperty = DependencyProperty.Register("SiteWebUrl", typeof(string), typeof(DeleteSharePointGroup), new PropertyMetadata(string.Empty));
  }
}
