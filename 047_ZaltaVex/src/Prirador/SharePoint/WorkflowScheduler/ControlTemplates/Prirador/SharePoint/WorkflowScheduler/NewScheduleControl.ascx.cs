/*
 * Drives a form that creates or edits a scheduled workflow run. The user names the job, picks a
 * list or site that has workflows, chooses which list items to start on, and picks a workflow and
 * its start data. The user then sets a timer and an optional account, and saves. On the first
 * request OnLoad either fills the dropdowns with defaults or, when the query string carries an Id,
 * loads that schedule and replays it into the controls; later requests are postbacks served by the
 * event handlers. The binding cascades from LoadSites to BindListViews or ShowListItems to
 * BindWorkflows and then LoadAssociationData, each step reading the selection left by the one
 * before. Dropdown values carry encoded ids ("webId#listId", "name#contentType", or a subscription
 * value ending in the marker) that SaveSchedule decodes into the WorkflowSchedule it hands to the
 * repository.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.WorkflowScheduler;
using Prirador.SharePoint.WorkflowScheduler.Helpers;
using Prirador.SharePoint.WorkflowScheduler.Model;
using Prirador.SharePoint.WorkflowScheduler.Schedules.Enums;
using PeopleEditor = Microsoft.SharePoint.WebControls.PeopleEditor;
using PickerEntity = Microsoft.SharePoint.WebControls.PickerEntity;
using SPWorkflowAssociation = Microsoft.SharePoint.Workflow.SPWorkflowAssociation;

namespace Prirador.SharePoint.WorkflowScheduler.ControlTemplates.Prirador.SharePoint.WorkflowScheduler
{
  /// <summary>
  /// Keeps nothing across postbacks beyond what its controls hold in view state; the schedule and
  /// repository fields start empty on each request.
  /// </summary>
  public class NewScheduleControl : UserControl
  {
    /// <summary>
    /// Starts with a line break so the message shows under its input, in the error label placed
    /// after it.
    /// </summary>
    private const string RequiredFieldMessage = "<br/>Required field";
    /// <summary>
    /// Passed to SPUtility.Redirect with RelativeToLayoutsPage, so it is resolved under the layouts
    /// folder rather than beside the current page.
    /// </summary>
    private const string SchedulerPageUrl = "Prirador.SharePoint.WorkflowScheduler/WorkflowScheduler.aspx";
    /// <summary>
    /// Appended to the values of workflow services subscriptions in ddlWorkflows so
    /// LoadAssociationData and SaveSchedule can tell them from association names; it is removed by
    /// splitting on its characters.
    /// </summary>
    private const string WorkflowServicesMarker = "!;";

    /// <summary>
    /// Backing field for Schedule; on a postback it starts null because OnLoad only loads the
    /// stored schedule on the first request.
    /// </summary>
    private WorkflowSchedule schedule;
    /// <summary>
    /// Created on first use by Repository, once per request.
    /// </summary>
    private ScheduleRepository repository;

    /// <summary>
    /// Assigned by ASP.NET from the control tree by ID; vTimeControl is cast to TimeControl
    /// wherever its timer settings are read, written or validated, so that control must be of that
    /// type.
    /// </summary>
    protected UpdatePanel UpdatePanel1;
    protected PlaceHolder phInnerControl1;
    protected PlaceHolder phSettings;
    protected Label lblStep1;
    protected Label lblStep1Descr;
    protected Label lblJobName;
    protected TextBox tbxJobName;
    protected Label errJobName;
    protected CheckBox cbJobEnable;
    protected Label lblJobEnable;
    protected CheckBox cbIsAsync;
    protected Label lblIsAsync;
    protected CheckBox cbCancelWf;
    protected Label lblCancel;
    protected Label lblStep2;
    protected Label lblStep2Descr;
    protected Label lblList;
    protected RadioButton rbtnWorfklowTypeList;
    protected DropDownList ddlList;
    protected Label errList;
    protected RadioButton rbtnWorfklowTypeSite;
    protected DropDownList ddlSite;
    protected Label errSite;
    protected Label lblStep3;
    protected Label lblStep3Descr;
    protected Label lblStartOption;
    protected Panel pnlStartOption;
    protected RadioButton rbtnAll;
    protected CheckBox cbIncludeFolder;
    protected RadioButton rbtnListView;
    protected DropDownList ddlListView;
    protected Label errListView;
    protected CheckBox cbListViewItemsLimit;
    protected RadioButton rbtnItem;
    protected DropDownList ddlItems;
    protected Label errListItems;
    protected RadioButton rbtnCAML;
    protected TextBox tbxCAML;
    protected Label lblStep4;
    protected Label lblStep4Descr;
    protected Label lblSelectWorkflow;
    protected DropDownList ddlWorkflows;
    protected Label errWorkflows;
    protected Label lblStep5;
    protected Label lblStep5Descr;
    protected Label lblEventData;
    protected TextBox tbxEventData;
    protected Label lblStep6;
    protected Label lblStep6Descr;
    protected Label lblTimeTrigger;
    protected UserControl vTimeControl;
    protected Label lblStep7;
    protected Label lblStep7Descr;
    protected Label Label3;
    protected CheckBox cbSpecificAccount;
    protected Label lblSpecificAccount;
    protected PeopleEditor peSpecificAccount;
    protected Label errSpecificAccount;
    protected Button btnOK;
    protected Button btnCancel;
    protected UpdateProgress updateProgress;
    protected Label lblError;

    private bool IsEditMode
    {
      get
      {
        // Edit mode depends only on a non-empty Id in the request; any other request creates a new
        // schedule.
        return !string.IsNullOrEmpty(Request["Id"]);
      }
    }

    private int ScheduleId
    {
      get
      {
        // -1 marks create mode; SaveSchedule reads this property only in edit mode.
        if (!IsEditMode)
          return -1;
        // int.Parse throws for a non-numeric or out-of-range Id such as "abc", so such a link
        // fails in OnLoad before any control is filled.
        return int.Parse(Request["Id"]);
      }
    }

    private WorkflowSchedule Schedule
    {
      get
      {
        // Lazily creates an empty schedule, which is what SaveSchedule fills in create mode and on
        // every postback.
        if (schedule == null)
          schedule = new WorkflowSchedule();
        return schedule;
      }
      set
      {
        // A null set here would be replaced by a new empty schedule on the next get, so it is
        // rejected instead.
        ArgumentChecks.ThrowIfNull(value, "model");
        schedule = value;
      }
    }

    private ScheduleRepository Repository
    {
      get
      {
        // Bound to SPContext.Current.Site, so schedules are read and saved for the site collection
        // the page was opened in.
        if (repository == null)
          repository = new ScheduleRepository(SPContext.Current.Site);
        return repository;
      }
    }

    /// <summary>
    /// Fills every caption through ResourceHelper by key; it runs from OnInit on every request, so
    /// captions never depend on view state.
    /// </summary>
    private void LocalizeControls()
    {
      lblStep1.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step1");
      lblStep2.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step2");
      lblStep3.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step3");
      lblStep4.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step4");
      lblStep5.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step5");
      lblStep6.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step6");
      lblStep7.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step7");
      lblStep1Descr.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step1Descr");
      lblStep2Descr.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step2Descr");
      lblStep3Descr.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step3Descr");
      lblStep4Descr.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step4Descr");
      lblStep5Descr.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step5Descr");
      lblStep6Descr.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step6Descr");
      lblStep7Descr.Text = ResourceHelper.GetLocalizedString("NewSchedule_Step7Descr");
      lblJobName.Text = ResourceHelper.GetLocalizedString("NewSchedule_JobName");
      lblList.Text = ResourceHelper.GetLocalizedString("NewSchedule_JobList");
      lblJobEnable.Text = ResourceHelper.GetLocalizedString("NewSchedule_JobEnable");
      lblStartOption.Text = ResourceHelper.GetLocalizedString("NewSchedule_StartOption");
      lblSelectWorkflow.Text = ResourceHelper.GetLocalizedString("NewSchedule_SelectWorkflow");
      lblEventData.Text = ResourceHelper.GetLocalizedString("NewSchedule_EventData");
      lblTimeTrigger.Text = ResourceHelper.GetLocalizedString("NewSchedule_TimeTrigger");
      lblSpecificAccount.Text = ResourceHelper.GetLocalizedString("NewSchedule_EnableSpecificAccount");
      rbtnAll.Text = ResourceHelper.GetLocalizedString("NewSchedule_AllItems");
      rbtnListView.Text = ResourceHelper.GetLocalizedString("NewSchedule_ListViewItems");
      rbtnItem.Text = ResourceHelper.GetLocalizedString("NewSchedule_SingleItem");
      rbtnCAML.Text = ResourceHelper.GetLocalizedString("NewSchedule_ItemsCAML");
      btnCancel.Text = ResourceHelper.GetLocalizedString("Button_Cancel");
      btnOK.Text = ResourceHelper.GetLocalizedString("Button_OK");
      cbListViewItemsLimit.Text = ResourceHelper.GetLocalizedString("NewSchedule_ListViewItemsLimit");
      rbtnWorfklowTypeList.Text = ResourceHelper.GetLocalizedString("NewSchedule_ListWorkflow");
      rbtnWorfklowTypeSite.Text = ResourceHelper.GetLocalizedString("NewSchedule_SiteWorkflow");
      cbIncludeFolder.Text = ResourceHelper.GetLocalizedString("NewSchedule_cbIncludeFolder");
      lblCancel.Text = ResourceHelper.GetLocalizedString("NewSchedule_lblCancel");
      lblIsAsync.Text = ResourceHelper.GetLocalizedString("NewSchedule_IsAync");
    }

    /// <summary>
    /// Handlers are attached in code, so this must run on every request; ASP.NET raises the
    /// postback change and click events after Load, by which time they are wired.
    /// </summary>
    private void AttachEventHandlers()
    {
      ddlList.SelectedIndexChanged += new EventHandler(ddlList_SelectedIndexChanged);
      ddlListView.SelectedIndexChanged += new EventHandler(ddlListView_SelectedIndexChanged);
      ddlWorkflows.SelectedIndexChanged += new EventHandler(ddlWorkflows_SelectedIndexChanged);
      rbtnAll.CheckedChanged += new EventHandler(StartOption_CheckedChanged);
      rbtnCAML.CheckedChanged += new EventHandler(StartOption_CheckedChanged);
      rbtnItem.CheckedChanged += new EventHandler(StartOption_CheckedChanged);
      rbtnListView.CheckedChanged += new EventHandler(StartOption_CheckedChanged);
      cbSpecificAccount.CheckedChanged += new EventHandler(cbSpecificAccount_CheckedChanged);
      btnCancel.Click += new EventHandler(btnCancel_Click);
      btnOK.Click += new EventHandler(btnOK_Click);
      ddlSite.SelectedIndexChanged += new EventHandler(ddlSite_SelectedIndexChanged);
      rbtnWorfklowTypeList.CheckedChanged += new EventHandler(rbtnWorfklowTypeList_CheckedChanged);
      rbtnWorfklowTypeSite.CheckedChanged += new EventHandler(rbtnWorfklowTypeSite_CheckedChanged);
    }

    protected override void OnInit(EventArgs e)
    {
      // Both run before base.OnInit on every request, postbacks included.
      LocalizeControls();
      AttachEventHandlers();
      base.OnInit(e);
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      // When the license check fails the whole settings area is hidden and nothing is bound.
      bool isLicensed = LicensePageBase.CheckLicense(phInnerControl1);
      if (!isLicensed)
      {
        phSettings.Visible = false;
        return;
      }

      // On a postback the dropdowns keep their items and selections from view state, so rebinding
      // here would throw away what the user chose.
      if (IsPostBack)
        return;

      // Edit mode loads the stored schedule and replays it; LoadSchedule binds the dropdowns
      // itself in the order it needs.
      if (IsEditMode)
      {
        Schedule = Repository.GetSchedule(ScheduleId);
        LoadSchedule();
        return;
      }

      // Create mode: empty selected values leave each dropdown on its first item and select list
      // mode. Items are loaded only if the single-item option is already checked, and asynchronous
      // start is checked by default.
      LoadSites(string.Empty);
      BindListViews(string.Empty);
      BindWorkflows(string.Empty);
      if (rbtnItem.Checked)
        ShowListItems(string.Empty);
      cbIsAsync.Checked = true;
    }

    /// <summary>
    /// Fills ddlList with every list, across all webs of the site collection, that has an
    /// association on the list or on one of its content types, or a subscription found by
    /// WorkflowQueries. It fills ddlSite with every web that has its own association or instance.
    /// List values are "webId#listId"; site values put Guid.Empty in the list part, which
    /// BindWorkflows uses to tell a site workflow from a list workflow. Finally selectedValue, if
    /// given, chooses the dropdown entry and the mode radio.
    /// </summary>
    private void LoadSites(string selectedValue)
    {
      ddlList.Items.Clear();
      ddlSite.Items.Clear();

      SPSite site = SPContext.Current.Site;
      // AllWebs hands out a new SPWeb for each site, so the finally block disposes each one even
      // when reading a list throws.
      foreach (SPWeb web in site.AllWebs)
      {
        try
        {
          int listCount = web.Lists.Count;
          for (int index = 0; index < listCount; index++)
          {
            SPList list = null;
            // The list, its title and its associations are read up front; a list that throws on
            // any of these is skipped instead of failing the whole page.
            try
            {
              list = web.Lists[index];
              string title = list.Title;
              var associations = list.WorkflowAssociations;
            }
            catch
            {
              continue;
            }

            if (list == null)
              continue;

            bool hasWorkflows = list.WorkflowAssociations.Count > 0;
            if (!hasWorkflows)
            {
              // Content-type associations count too, since BindWorkflows offers them as "name
              // [content type]" entries.
              foreach (SPContentType contentType in list.ContentTypes)
              {
                if (contentType.WorkflowAssociations.Count > 0)
                  hasWorkflows = true;
              }
            }
            // The subscription query runs only when nothing else was found and both
            // WebHelper.IsProductInstalled and WorkflowQueries.IsServicesConnected return true.
            if (!hasWorkflows && WebHelper.IsProductInstalled() && WorkflowQueries.IsServicesConnected(web))
              hasWorkflows = WorkflowQueries.HasListSubscriptions(list);

            // Text is the HTML-encoded list title plus web title in parentheses, such as "Tasks
            // (Team)"; the value joins both ids with '#', which every later step splits.
            if (hasWorkflows)
              ddlList.Items.Add(new ListItem(SPEncode.HtmlEncode(list.Title) + " (" + SPEncode.HtmlEncode(web.Title) + ")", web.ID + "#" + list.ID));
          }

          // A web is listed from its own associations, or from HasWebInstances under the same two
          // checks used for lists.
          bool webHasWorkflows = web.WorkflowAssociations.Count > 0;
          if (!webHasWorkflows && WebHelper.IsProductInstalled() && WorkflowQueries.IsServicesConnected(web))
            webHasWorkflows = WorkflowQueries.HasWebInstances(web);

          if (webHasWorkflows)
            ddlSite.Items.Add(new ListItem(SPEncode.HtmlEncode(web.Title), web.ID + "#" + Guid.Empty));
        }
        finally
        {
          if (web != null)
            web.Dispose();
        }
      }

      // Both lists are sorted before any saved value is selected.
      WebHelper.SortDropDownItems(ddlList);
      WebHelper.SortDropDownItems(ddlSite);

      // An empty value means create mode: list mode is chosen and the first list stays selected.
      if (string.IsNullOrEmpty(selectedValue))
      {
        rbtnWorfklowTypeList.Checked = true;
        return;
      }

      // The saved value is tried against ddlSite first; a site schedule's "webId#" plus Guid.Empty
      // value can only match there, and a match switches to site mode.
      ListItem item = ddlSite.Items.FindByValue(selectedValue);
      if (item != null)
      {
        ddlSite.ClearSelection();
        item.Selected = true;
        rbtnWorfklowTypeSite.Checked = true;
        return;
      }

      // If the saved list is no longer listed, the first list stays selected and list mode is
      // still chosen.
      item = ddlList.Items.FindByValue(selectedValue);
      if (item != null)
      {
        ddlList.ClearSelection();
        item.Selected = true;
      }
      rbtnWorfklowTypeList.Checked = true;
    }

    /// <summary>
    /// Fills ddlListView with the visible, titled views of the list chosen in ddlList, valued by
    /// view id; with no lists it stays empty. A DropDownList reports its first item as
    /// SelectedValue when nothing was chosen, so the first list's views appear by default.
    /// </summary>
    private void BindListViews(string selectedValue)
    {
      ddlListView.Items.Clear();
      if (ddlList.Items.Count == 0)
        return;

      // Splitting "webId#listId" gives the two ids; ddlList only ever holds list entries, so both
      // parts are real ids.
      string[] ids = ddlList.SelectedValue.Split('#');
      Guid webId = new Guid(ids[0]);
      Guid listId = new Guid(ids[1]);

      using (SPWeb web = SPContext.Current.Site.OpenWeb(webId))
      {
        SPList list = web.Lists[listId];
        foreach (SPView view in list.Views)
        {
          if (!view.Hidden && !string.IsNullOrEmpty(view.Title))
            ddlListView.Items.Add(new ListItem(view.Title, view.ID.ToString()));
        }
      }

      // A saved view id that is no longer present leaves the first view selected.
      if (string.IsNullOrEmpty(selectedValue))
        return;

      ListItem item = ddlListView.Items.FindByValue(selectedValue);
      if (item != null)
      {
        ddlListView.ClearSelection();
        item.Selected = true;
      }
    }

    /// <summary>
    /// Fills ddlItems from the selected list and returns true when SettingKeys.MaxRowLimit items
    /// were added and the loop stopped. The flag is set as soon as the limit-th item is added,
    /// whether or not more items follow.
    /// </summary>
    private bool BindListItems(string selectedValue)
    {
      ddlItems.Items.Clear();
      bool limitExceeded = false;
      if (ddlList.Items.Count == 0)
        return limitExceeded;

      string[] ids = ddlList.SelectedValue.Split('#');
      Guid webId = new Guid(ids[0]);
      Guid listId = new Guid(ids[1]);

      using (SPWeb web = SPContext.Current.Site.OpenWeb(webId))
      {
        SPList list = web.Lists[listId];
        int count = 0;
        SPListItemCollection items = SharePointExtensions.GetListItems(list, true);
        foreach (SPListItem listItem in items)
        {
          // Display text falls back from Name to Title to the numeric ID, so an item with neither
          // shows as, say, "17"; the value is the item's UniqueId, which SaveSchedule stores as
          // WorkflowId.
          string name = listItem.Name;
          if (string.IsNullOrEmpty(name))
            name = listItem.Title;
          if (string.IsNullOrEmpty(name))
            name = listItem.ID.ToString();

          ddlItems.Items.Add(new ListItem(name, listItem.UniqueId.ToString()));
          count++;
          if (count >= SettingKeys.MaxRowLimit)
          {
            limitExceeded = true;
            break;
          }
        }

        // Runs while the items are bound; an unknown saved id leaves the first item selected.
        if (!string.IsNullOrEmpty(selectedValue))
        {
          ListItem item = ddlItems.Items.FindByValue(selectedValue);
          if (item != null)
          {
            ddlItems.ClearSelection();
            item.Selected = true;
          }
        }
      }
      return limitExceeded;
    }

    /// <summary>
    /// Rebuilds ddlWorkflows for the web and list given by GetSelectedWebAndList, then refreshes
    /// the event data. For a list it adds enabled list associations valued by name, every
    /// content-type association valued "name#contentType", and list subscriptions under the
    /// services checks. For a site it adds enabled web associations and web subscriptions.
    /// Subscription values get WorkflowServicesMarker appended.
    /// </summary>
    private void BindWorkflows(string selectedValue)
    {
      ddlWorkflows.Items.Clear();

      string[] ids = GetSelectedWebAndList();
      // Fewer than two parts means there is no usable selection: an empty dropdown gives a value
      // with no '#', which splits into one part, and the workflow list is left empty.
      if (ids.Length < 2)
        return;

      Guid webId = new Guid(ids[0]);
      Guid listId = new Guid(ids[1]);

      using (SPWeb web = SPContext.Current.Site.OpenWeb(webId))
      {
        if (listId != Guid.Empty)
        {
          SPList list = web.Lists[listId];
          foreach (SPWorkflowAssociation association in list.WorkflowAssociations)
          {
            if (association.Enabled)
              ddlWorkflows.Items.Add(new ListItem(association.Name, association.Name));
          }

          foreach (SPContentType contentType in list.ContentTypes)
          {
            foreach (SPWorkflowAssociation association in contentType.WorkflowAssociations)
            {
              // Text shows the content type in brackets, as in "Approval [Document]", and the
              // value "Approval#Document" carries the content-type name that LoadAssociationData
              // and SaveSchedule split back out.
              ddlWorkflows.Items.Add(new ListItem(association.Name + string.Format(" [{0}]", contentType.Name), association.Name + '#' + contentType.Name));
            }
          }

          if (WebHelper.IsProductInstalled() && WorkflowQueries.IsServicesConnected(web))
          {
            List<ListItem> subscriptions = WorkflowQueries.GetListSubscriptionItems(list);
            foreach (ListItem subscription in subscriptions)
            {
              // The marker flags the entry as a subscription; a value "abc" becomes "abc!;".
              subscription.Value = string.Format("{0}{1}", subscription.Value, WorkflowServicesMarker);
              ddlWorkflows.Items.Add(subscription);
            }
          }
        }
        else
        {
          foreach (SPWorkflowAssociation association in web.WorkflowAssociations)
          {
            if (association.Enabled)
              ddlWorkflows.Items.Add(new ListItem(association.Name, association.Name));
          }

          if (WebHelper.IsProductInstalled() && WorkflowQueries.IsServicesConnected(web))
          {
            List<ListItem> subscriptions = WorkflowQueries.GetWebSubscriptionItems(web);
            foreach (ListItem subscription in subscriptions)
            {
              subscription.Value = string.Format("{0}{1}", subscription.Value, WorkflowServicesMarker);
              ddlWorkflows.Items.Add(subscription);
            }
          }
        }

        // Matching is by value, so LoadSchedule must rebuild the exact encoded value for the saved
        // workflow to be selected.
        if (!string.IsNullOrEmpty(selectedValue))
          WebHelper.SelectByTextOrValue(ddlWorkflows, selectedValue, TextValueEnum.Value);

        // Called on every rebind so the event data box follows the workflow now selected.
        LoadAssociationData();
      }
    }

    /// <summary>
    /// Copies the start data of the selected workflow into tbxEventData. For a marked subscription
    /// value, the marker is stripped and the value passed to GetFormFieldForSubscription. Then the
    /// association is looked up by name on the content type, the list or the web, and a match
    /// overwrites the text. With no workflows listed, the box keeps its previous text.
    /// </summary>
    private void LoadAssociationData()
    {
      string[] ids = GetSelectedWebAndList();
      if (ids.Length < 2)
        return;

      Guid webId = new Guid(ids[0]);
      Guid listId = new Guid(ids[1]);
      SPList list = null;

      using (SPWeb web = SPContext.Current.Site.OpenWeb(webId))
      {
        if (listId != Guid.Empty)
          list = web.Lists[listId];

        if (ddlWorkflows.Items.Count <= 0)
          return;

        if (ddlWorkflows.SelectedValue.Contains(WorkflowServicesMarker))
        {
          // Split treats '!' and ';' as separate separators and drops empty pieces, so "abc!;"
          // yields "abc"; the first piece is the subscription id.
          string subscriptionId = ddlWorkflows.SelectedValue.Split(WorkflowServicesMarker.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];
          tbxEventData.Text = WorkflowQueries.GetFormFieldForSubscription(web, subscriptionId);
        }

        if (list != null)
        {
          if (ddlWorkflows.SelectedValue.Contains("#"))
          {
            string workflowName = ddlWorkflows.SelectedValue.Split('#')[0];
            string contentTypeName = ddlWorkflows.SelectedValue.Split('#')[1];
            // A content-type entry is looked up on that content type by name with invariant
            // culture: "Approval#Document" searches content type "Document" for "Approval".
            SPWorkflowAssociation association = list.ContentTypes[contentTypeName].WorkflowAssociations.GetAssociationByName(workflowName, CultureInfo.InvariantCulture);
            if (association != null)
              tbxEventData.Text = association.AssociationData;
          }
          else
          {
            SPWorkflowAssociation association = list.WorkflowAssociations.GetAssociationByName(ddlWorkflows.SelectedValue, CultureInfo.InvariantCulture);
            if (association != null)
              tbxEventData.Text = association.AssociationData;
          }
        }
        else
        {
          SPWorkflowAssociation association = web.WorkflowAssociations.GetAssociationByName(ddlWorkflows.SelectedValue, CultureInfo.InvariantCulture);
          if (association != null)
            tbxEventData.Text = association.AssociationData;
        }
      }
    }

    /// <summary>
    /// Returns the '#'-split value of the dropdown that belongs to the checked mode, site mode
    /// taking precedence, or an empty array when neither radio is checked; callers need two parts,
    /// web id then list id.
    /// </summary>
    private string[] GetSelectedWebAndList()
    {
      if (rbtnWorfklowTypeSite.Checked && ddlSite.SelectedValue != null)
        return ddlSite.SelectedValue.Split('#');

      if (rbtnWorfklowTypeList.Checked && ddlList.SelectedValue != null)
        return ddlList.SelectedValue.Split('#');

      return new string[0];
    }

    /// <summary>
    /// Both mode handlers do the same work: only the dropdown of the checked mode is enabled, the
    /// start options follow the list dropdown because they apply only to list workflows, and
    /// workflows are rebound for the new mode.
    /// </summary>
    private void rbtnWorfklowTypeSite_CheckedChanged(object sender, EventArgs e)
    {
      ddlList.Enabled = rbtnWorfklowTypeList.Checked;
      ddlSite.Enabled = rbtnWorfklowTypeSite.Checked;
      pnlStartOption.Enabled = ddlList.Enabled;
      BindWorkflows(string.Empty);
    }

    private void rbtnWorfklowTypeList_CheckedChanged(object sender, EventArgs e)
    {
      ddlList.Enabled = rbtnWorfklowTypeList.Checked;
      ddlSite.Enabled = rbtnWorfklowTypeSite.Checked;
      pnlStartOption.Enabled = ddlList.Enabled;
      BindWorkflows(string.Empty);
    }

    private void ddlSite_SelectedIndexChanged(object sender, EventArgs e)
    {
      BindWorkflows(string.Empty);
    }

    private void cbSpecificAccount_CheckedChanged(object sender, EventArgs e)
    {
      // Unchecking also clears any old required-field message for the account.
      peSpecificAccount.Enabled = cbSpecificAccount.Checked;
      if (!cbSpecificAccount.Checked)
        errSpecificAccount.Text = string.Empty;
    }

    private void ddlList_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Workflows always depend on the list; views and items are rebound only when their start
      // option is active.
      BindWorkflows(string.Empty);
      if (rbtnListView.Checked)
        BindListViews(string.Empty);
      if (rbtnItem.Checked)
        ShowListItems(string.Empty);
    }

    /// <summary>
    /// Binds the items and shows or hides the limit warning in errListItems, the same label
    /// ValidateInput uses for its required-field message.
    /// </summary>
    private void ShowListItems(string selectedValue)
    {
      bool limitExceeded = BindListItems(selectedValue);
      if (limitExceeded)
      {
        errListItems.Text = "<br/>The limit of items is exceeded. Shown only " + SettingKeys.MaxRowLimit + " items.";
        errListItems.Visible = true;
        return;
      }
      errListItems.Visible = false;
    }

    private void ddlListView_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Items are rebound only when the single-item option is active.
      if (rbtnItem.Checked)
        ShowListItems(string.Empty);
    }

    private void ddlWorkflows_SelectedIndexChanged(object sender, EventArgs e)
    {
      LoadAssociationData();
    }

    /// <summary>
    /// Handles all four start-option radios. Only the controls belonging to the sender are enabled,
    /// and the folder checkbox is cleared unless the sender is the all-items radio. Items or views
    /// are fetched only when their option is chosen, with the sender compared by ID.
    /// </summary>
    private void StartOption_CheckedChanged(object sender, EventArgs e)
    {
      RadioButton option = sender as RadioButton;

      ddlListView.Enabled = option.ID == rbtnListView.ID;
      cbListViewItemsLimit.Enabled = option.ID == rbtnListView.ID;
      ddlItems.Enabled = option.ID == rbtnItem.ID;
      tbxCAML.Enabled = option.ID == rbtnCAML.ID;
      cbIncludeFolder.Enabled = option.ID == rbtnAll.ID;
      if (!cbIncludeFolder.Enabled)
        cbIncludeFolder.Checked = false;

      if (option.ID.Equals(rbtnItem.ID))
        ShowListItems(string.Empty);
      if (option.ID.Equals(rbtnListView.ID))
        BindListViews(string.Empty);
    }

    private void btnCancel_Click(object sender, EventArgs e)
    {
      // Returns to the scheduler page without saving.
      SPUtility.Redirect(SchedulerPageUrl, SPRedirectFlags.CheckUrl | SPRedirectFlags.RelativeToLayoutsPage, HttpContext.Current);
    }

    /// <summary>
    /// Saves and redirects only when every check passes; any exception from validation or saving is
    /// shown in full in lblError and the user stays on the form.
    /// </summary>
    private void btnOK_Click(object sender, EventArgs e)
    {
      try
      {
        if (ValidateInput())
        {
          SaveSchedule();
          SPUtility.Redirect(SchedulerPageUrl, SPRedirectFlags.CheckUrl | SPRedirectFlags.RelativeToLayoutsPage, HttpContext.Current);
        }
      }
      catch (Exception ex)
      {
        lblError.Text = ex.ToString();
      }
    }

    /// <summary>
    /// Checks every field instead of stopping at the first failure, so each error label is set or
    /// cleared in one pass. SelectedIndex -1 means the dropdown has no items. View and item checks
    /// apply only in list mode, and the time control validates itself.
    /// </summary>
    private bool ValidateInput()
    {
      bool isValid = true;

      // A name of only spaces counts as empty, though SaveSchedule stores the untrimmed text.
      if (string.IsNullOrEmpty(tbxJobName.Text.Trim()))
      {
        isValid = false;
        errJobName.Text = RequiredFieldMessage;
      }
      else
        errJobName.Text = string.Empty;

      if (rbtnWorfklowTypeList.Checked)
      {
        if (ddlList.SelectedIndex == -1)
        {
          isValid = false;
          errList.Text = RequiredFieldMessage;
        }
        else
          errList.Text = string.Empty;

        if (rbtnListView.Checked)
        {
          if (ddlListView.SelectedIndex == -1)
          {
            isValid = false;
            errListView.Text = RequiredFieldMessage;
          }
          else
            errListView.Text = string.Empty;
        }
        else if (rbtnItem.Checked)
        {
          if (ddlItems.SelectedIndex == -1)
          {
            isValid = false;
            errListItems.Text = RequiredFieldMessage;
          }
          else
            errListItems.Text = string.Empty;
        }
      }

      if (rbtnWorfklowTypeSite.Checked)
      {
        if (ddlSite.SelectedIndex == -1)
        {
          isValid = false;
          errSite.Text = RequiredFieldMessage;
        }
        else
          errSite.Text = string.Empty;
      }

      if (ddlWorkflows.SelectedIndex == -1)
      {
        isValid = false;
        errWorkflows.Text = RequiredFieldMessage;
      }
      else
        errWorkflows.Text = string.Empty;

      // An account is required only when the checkbox is on, and it must have resolved in the
      // people editor.
      if (cbSpecificAccount.Checked)
      {
        if (peSpecificAccount.ResolvedEntities.Count <= 0)
        {
          isValid = false;
          errSpecificAccount.Text = RequiredFieldMessage;
        }
        else
          errSpecificAccount.Text = string.Empty;
      }

      if (!((TimeControl)vTimeControl).Validate())
        isValid = false;

      return isValid;
    }

    /// <summary>
    /// Replays the loaded schedule into the controls. LoadSites must select the web and list before
    /// BindListViews and BindWorkflows read them. The saved WorkflowData is written after
    /// BindWorkflows, because LoadAssociationData would otherwise overwrite it.
    /// </summary>
    private void LoadSchedule()
    {
      tbxJobName.Text = Schedule.ScheduleName;
      // Rebuilds the "webId#listId" value the dropdowns use; a site schedule's Guid.Empty list id
      // makes it match ddlSite.
      LoadSites(Schedule.WebId + "#" + Schedule.ListId);
      cbJobEnable.Checked = Schedule.IsEnabled;
      // cbCancelWf and cbIsAsync map to IsStartImmediately and IsAutoStarted, the same pairing
      // SaveSchedule writes back.
      cbCancelWf.Checked = Schedule.IsStartImmediately;
      cbIsAsync.Checked = Schedule.IsAutoStarted;

      if (Schedule.ListId != Guid.Empty)
      {
        pnlStartOption.Enabled = true;
        BindListViews(Schedule.ListViewId.ToString());
        // The source flags are tested in the order SaveSchedule sets them. The controls enabled
        // here mirror StartOption_CheckedChanged, because setting Checked in code does not raise
        // CheckedChanged.
        if (Schedule.IsDefaultSource)
        {
          rbtnAll.Checked = true;
          cbIncludeFolder.Checked = Schedule.UsesCurrentItem;
        }
        else if (Schedule.UsesListView)
        {
          rbtnListView.Checked = true;
          ddlListView.Enabled = true;
          cbListViewItemsLimit.Enabled = true;
          cbListViewItemsLimit.Checked = Schedule.ForceRestart;
        }
        else if (Schedule.UsesWorkflowId)
        {
          rbtnItem.Checked = true;
          ddlItems.Enabled = true;
          ShowListItems(Schedule.WorkflowId.ToString());
        }
        else if (Schedule.UsesCamlQuery)
        {
          rbtnCAML.Checked = Schedule.UsesCamlQuery;
          tbxCAML.Enabled = true;
          tbxCAML.Text = Schedule.CamlQuery;
        }
      }
      else
        pnlStartOption.Enabled = false;

      string workflowValue;
      // Rebuilds the dropdown value: a v4 schedule appends the marker to WorkflowArguments,
      // turning "abc" into "abc!;". A v3 schedule with name "Approval" and LinkedFieldName
      // "Document" gives "Approval#Document", and otherwise the bare name is used.
      if (Schedule.Version == WorkflowVersion.v4)
        workflowValue = string.Format("{0}{1}", Schedule.WorkflowArguments, WorkflowServicesMarker);
      else
        workflowValue = !string.IsNullOrEmpty(Schedule.LinkedFieldName) ? string.Format("{0}#{1}", Schedule.WorkflowName, Schedule.LinkedFieldName) : Schedule.WorkflowName;
      BindWorkflows(workflowValue);
      if (!string.IsNullOrEmpty(Schedule.WorkflowData))
        tbxEventData.Text = Schedule.WorkflowData;

      ((TimeControl)vTimeControl).CurrentSettings = Schedule.Timer;
      // The editor is enabled to match the checkbox here because its handler does not run;
      // Validate is called after the saved accounts are set.
      cbSpecificAccount.Checked = Schedule.HasScheduleCondition;
      peSpecificAccount.Enabled = Schedule.HasScheduleCondition;
      if (Schedule.HasScheduleCondition)
      {
        peSpecificAccount.CommaSeparatedAccounts = Schedule.ScheduleCondition;
        peSpecificAccount.Validate();
      }
    }

    /// <summary>
    /// Copies the form into Schedule and saves it. Schedule is a fresh instance on this postback,
    /// so in edit mode the ItemId from the query string identifies the stored record. ValidateInput
    /// must have passed, since ids[1] and the selected items are read without checks.
    /// </summary>
    private void SaveSchedule()
    {
      if (IsEditMode)
        Schedule.ItemId = ScheduleId;

      Schedule.ScheduleName = tbxJobName.Text;
      Schedule.IsEnabled = cbJobEnable.Checked;
      Schedule.IsStartImmediately = cbCancelWf.Checked;
      Schedule.IsAutoStarted = cbIsAsync.Checked;

      // Site mode yields Guid.Empty as ListId from the site dropdown value, and none of the
      // start-option properties below are set.
      string[] ids = GetSelectedWebAndList();
      Schedule.WebId = new Guid(ids[0]);
      Schedule.ListId = new Guid(ids[1]);

      // Only the branch for the radio left checked runs.
      if (rbtnWorfklowTypeList.Checked)
      {
        if (rbtnAll.Checked)
        {
          Schedule.IsDefaultSource = true;
          Schedule.UsesCurrentItem = cbIncludeFolder.Checked;
        }
        else if (rbtnListView.Checked)
        {
          Schedule.ListViewId = new Guid(ddlListView.SelectedValue);
          Schedule.ForceRestart = cbListViewItemsLimit.Checked;
        }
        else if (rbtnItem.Checked)
        {
          Schedule.UsesWorkflowId = true;
          Schedule.WorkflowId = new Guid(ddlItems.SelectedValue);
        }
        else if (rbtnCAML.Checked)
        {
          Schedule.UsesCamlQuery = true;
          Schedule.CamlQuery = tbxCAML.Text;
        }
      }

      // The marker is checked before '#'. "abc!;" stores arguments "abc" with the item text as
      // name (v4); "Approval#Document" stores name "Approval" and LinkedFieldName "Document" (v3);
      // a bare value stores the item text as name (v3).
      string workflowValue = ddlWorkflows.SelectedItem.Value;
      if (workflowValue.Contains(WorkflowServicesMarker))
      {
        Schedule.WorkflowArguments = ddlWorkflows.SelectedValue.Split(WorkflowServicesMarker.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];
        Schedule.WorkflowName = ddlWorkflows.SelectedItem.Text;
        Schedule.Version = WorkflowVersion.v4;
      }
      else if (workflowValue.Contains("#"))
      {
        string[] parts = ddlWorkflows.SelectedValue.Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
        Schedule.LinkedFieldName = parts[1];
        Schedule.WorkflowName = parts[0];
        Schedule.Version = WorkflowVersion.v3;
      }
      else
      {
        Schedule.WorkflowName = ddlWorkflows.SelectedItem.Text;
        Schedule.Version = WorkflowVersion.v3;
      }

      // Stored as typed, so it is what LoadSchedule puts back into the box on the next edit.
      Schedule.WorkflowData = tbxEventData.Text;

      TimerSettings timer = ((TimeControl)vTimeControl).GetValue();
      Schedule.Timer = timer;
      // StartDate is the timer's next run after the server's local DateTime.Now, so every save
      // recomputes the first run, even for an unchanged timer.
      Schedule.StartDate = timer.GetNextRunTime(DateTime.Now);

      Schedule.HasScheduleCondition = cbSpecificAccount.Checked;
      // Only the first resolved entity is used; EnsureUser on the root web makes the account known
      // to the site, and its key is stored only when a user comes back.
      if (Schedule.HasScheduleCondition)
      {
        PickerEntity entity = peSpecificAccount.ResolvedEntities[0] as PickerEntity;
        SPUser user = SPContext.Current.Site.RootWeb.EnsureUser(entity.Key);
        if (user != null)
          Schedule.ScheduleCondition = entity.Key;
      }

      // Saving is the last step; btnOK_Click redirects only after it returns.
      Repository.SaveSchedule(Schedule);
    }
  }
}
