/*
 * Serves a SharePoint settings page that edits the file download configuration at one of three
 * scopes, chosen by the query string: farm, site or a single list. On init it checks a license
 * (except at farm scope), localizes labels and wires the buttons. On the first load it asks a
 * Configuration object, built from list, web and site ids, for the stored settings. It then fills
 * the choice controls, shows only the sections that apply to the scope and copies the values in.
 * On save it reads the controls into a new ConfigItem, stores it as JSON through a fresh
 * Configuration object and redirects to the scope's settings page.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Web;
using System.Web.UI.WebControls;
using Prirador.SharePoint.FileDownloader.ControlTemplates;
using Prirador.SharePoint.FileDownloader.Configuration;
using Prirador.Helpers;
using Prirador.SharePoint.FileDownloader.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
namespace Prirador.SharePoint.FileDownloader.Layouts.Prirador.SharePoint.FileDownloader.Pages
{
  public class FileDownloadSettings : LayoutsPageBase
  {
    /// <summary>
    /// Set in OnInit and read in OnLoad; while false, loading is skipped and the content
    /// placeholder is emptied.
    /// </summary>
    bool licenseResult = false;
    /// <summary>
    /// Handed to VLicense.CheckLicense in OnInit.
    /// </summary>
    protected PlaceHolder phLicense;
    protected PlaceHolder phContent;
    // public disable settings
    protected InputFormSection ifsDisable;
    protected InputFormControl ifcDisable;
    protected CheckBox cbDisable;

    // public follow web settings
    protected InputFormSection ifsFollowWebSettings;
    protected InputFormControl ifcFollowWebSettings;
    protected CheckBox cbFollowWebSettings;

    // public allowed list types checkboxes
    protected InputFormSection ifsAllowedLists;
    protected InputFormControl ifcAllowedLists;
    protected CheckBoxList ddlAllowedListTypes;

    //public dropdown for selecting default view
    protected InputFormSection ifsDefaultView;
    protected InputFormControl ifcDefaultView;
    protected DropDownList ddlDefaultView;

    // public views checkboxes
    protected InputFormSection ifsAllowedViews;
    protected InputFormControl ifcAllowedViews;
    /// <summary>
    /// Declared as UserControl but cast to ViewsPicker wherever it is used, so the control placed
    /// here must be of that type or the casts throw InvalidCastException.
    /// </summary>
    protected UserControl viewsPicker;

    // public filterview settings
    protected InputFormSection ifsFilterEnable;
    protected InputFormControl ifcFilterEnable;
    protected CheckBox cbFilterEnable;

    // public openfastsearchdialog settings
    protected InputFormSection ifsFastSearch;
    protected InputFormControl ifcFastSearchEnable;
    protected CheckBox cbFastSearchEnable;
    protected InputFormControl ifcFastSearchFieldsPicker;
    /// <summary>
    /// Cast to FieldsPicker wherever it is used, like viewsPicker.
    /// </summary>
    protected UserControl fieldsPicker;

    // public fast search view settings
    protected InputFormControl ifcFastSearchViews;
    protected DropDownList ddlFastSearchViews;

    // public taxonomy settings
    protected InputFormSection ifsTaxonomyPickerEnable;
    protected InputFormControl ifcTaxonomyPickerEnable;
    protected CheckBox cbTaxonomyPickerEnable;

    // public filesizeselect settings
    protected InputFormSection ifsFileSizeLimit;
    protected InputFormControl ifcFileSizeLimit;
    protected TextBox txbFileSizeLimit;

    // public displayedfield settings
    protected InputFormSection ifsDisplayFieldName;
    protected InputFormControl ifcDisplayFieldName;
    protected DropDownList ddlDisplayFieldName;

    // public links settings
    protected InputFormSection ifsIsLinkEnable;
    protected InputFormControl ifcIsLinkEnable;
    protected CheckBox cbIsLinkEnable;

    // public filesize displayed settings
    protected InputFormSection ifsIsFileSizeDisplayed;
    protected InputFormControl ifcIsFileSizeDisplayed;
    protected CheckBox cbIsFileSizeDisplayed;

    // public selected items count settings
    protected InputFormSection ifsItemCount;
    protected InputFormControl ifcItemCount;
    protected TextBox txbItemCount;

    // public preserve folder settings
    protected InputFormSection ifsPreserveFolder;
    protected InputFormControl ifcPreserveFolder;
    protected CheckBox cbPreserveFolder;

    // public CheckOut settings

    protected InputFormSection ifsCheckoutFiles;
    protected InputFormControl ifcCheckoutFiles;
    protected CheckBox cbCheckoutFiles;

    protected InputFormSection ifsTempPath;
    protected InputFormControl ifcTempPath;
    protected TextBox txbTempPath;

    //public save, cancel buttons
    protected Button btnSave;
    protected Button btnCancel;

    /// <summary>
    /// Reads the scope parameter on every access. "0" gives Farm, "1" gives Site, and a missing or
    /// empty value gives List. Any other integer throws ArgumentException, and a non-numeric value
    /// makes int.Parse throw FormatException.
    /// </summary>
    private ConfigType configType
    {
      get
      {
        string str = Request.QueryString["scope"];
        if (!string.IsNullOrEmpty(str))
        {
          switch (int.Parse(str))
          {
            case 0:
              return ConfigType.Farm;
            case 1:
              return ConfigType.Site;
            default:
              throw new ArgumentException("configuration scope");
          }
        }
        else
          return ConfigType.List;
      }
    }
    /// <summary>
    /// Looks the list up in the current web by the listId parameter on every access. It returns
    /// null when the parameter is missing or empty, and a value that is not a GUID makes the Guid
    /// constructor throw.
    /// </summary>
    private SPList currentList
    {
      get
      {
        SPList spList = null;
        string str = Request.QueryString["listId"];
        if (!string.IsNullOrEmpty(str))
          spList = SPContext.Current.Web.Lists[new Guid(str)];
        return spList;
      }
    }

    /// <summary>
    /// Runs before OnLoad, so licenseResult is settled before any configuration is read.
    /// </summary>
    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);
      // Farm scope is not license-checked.
      if (configType == ConfigType.Farm)
      {
        licenseResult = true;
      }
      else
      {
          VLicense license = new VLicense();
          licenseResult = license.CheckLicense(phLicense);
      }
      if (licenseResult)
      {
        LocalizeControls();
        // Handlers are attached only when licensed, so after a failed check the buttons do
        // nothing.
        Init();
      }
      else
      {
        // Removes the settings form's child controls so no settings are shown.
        phContent.Controls.Clear();
      }
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      // On a postback the controls hold what the user posted. Load runs before the click handlers,
      // so refilling here would overwrite those edits before BtnSaveClick reads them.
      if (this.IsPostBack || licenseResult == false)
        return;

      //Retrieving the current configuration
      var configService = InitConfigService();

      // The finally block disposes the service even if reading or filling throws.
      try
      {
        switch (configType)
        {
          case ConfigType.List:
            // The view and field dropdowns are filled before WriteToUi, because the stored
            // selections can only be applied to items that exist.
            FillBasicProjectLists();
            var config = configService.GetCurrentConfigurationItem();
            WriteToUi(config);
            SetSectionsVisibility(ConfigType.List);
            break;
          case ConfigType.Site:
            {
              // The Site and Farm branches use the ConfigItem overload, which fills only the list
              // type checkboxes.
              SetSectionsVisibility(ConfigType.Site);
              var siteConfig = configService.GetSiteDefaultConfigurationItem();
              FillBasicProjectLists(siteConfig);
              // Passing false also writes the follow and disable checkboxes, whose sections are
              // visible at site scope.
              WriteIfNotReinherit(siteConfig, false); break;
            }
          default:
            {
              var farmConfig = configService.GetFarmConfigurationItem();
              SetSectionsVisibility(ConfigType.Farm);
              // A missing farm configuration is replaced by a default ConfigItem, so the page can
              // still be filled.
              if (farmConfig == null)
                farmConfig = new ConfigItem();
              FillBasicProjectLists(farmConfig);
              // Passing true leaves the follow and disable checkboxes untouched; their sections
              // are hidden at farm scope.
              WriteIfNotReinherit(farmConfig, true);
              break;
            }
        };


      }
      finally
      {
        if (configService != null)
          configService.Dispose();
      }
    }

    /// <summary>
    /// Adds one checkbox per ListType value, with the enum name as both text and value. Each box is
    /// checked when the configuration's ListTypes has that type set. BtnSaveClick reads these names
    /// back from Value.
    /// </summary>
    private void FillBasicProjectLists(ConfigItem configItem)
    {

      foreach (var listKind in Enum.GetValues(typeof(ListType)))
      {
        {
          ListItem item = new ListItem(listKind.ToString(), listKind.ToString());
          item.Selected = configItem.ListTypes.Get((ListType)listKind);
          ddlAllowedListTypes.Items.Add(item);
        }
      }
    }
    /// <summary>
    /// Called from OnInit on every request, so the handlers are attached before ASP.NET raises
    /// postback click events.
    /// </summary>
    private void Init()
    {
      btnSave.Click += BtnSaveClick;
      btnCancel.Click += BtnCancelClick;
    }

    private void LocalizeControls()
    {
      ifsFollowWebSettings.Title = ResourceHelper.GetLocalizedString("Setting_Page_FollowTitle");
      // Only List and Site have follow-web texts. At farm scope the section is hidden by
      // SetSectionsVisibility, so its text is never shown.
      switch (configType)
      {
        case ConfigType.List:
          ifsFollowWebSettings.Description = ResourceHelper.GetLocalizedString("Setting_Page_FollowDescrList");
          cbFollowWebSettings.Text = ResourceHelper.GetLocalizedString("Setting_Page_FollowTextList");
          break;
        case ConfigType.Site:
          ifsFollowWebSettings.Description = ResourceHelper.GetLocalizedString("Setting_Page_FollowDescrWeb");
          cbFollowWebSettings.Text = ResourceHelper.GetLocalizedString("Setting_Page_FollowTextWeb");
          break;
      }

      ifsDisable.Title = ResourceHelper.GetLocalizedString("Setting_Page_DisableTitle");
      ifsDisable.Description = ResourceHelper.GetLocalizedString("Setting_Page_DisableDescr");
      ifcDisable.LabelText = ResourceHelper.GetLocalizedString("Setting_Page_DisableText");

      ifsDefaultView.Title = ResourceHelper.GetLocalizedString("Setting_Page_ViewTitle");
      ifsDefaultView.Description = ResourceHelper.GetLocalizedString("Setting_Page_ViewDescr");
      ifcDefaultView.LabelText = ResourceHelper.GetLocalizedString("Setting_Page_ViewText");

      ifsFilterEnable.Title = ResourceHelper.GetLocalizedString("Setting_Page_FilterViewTitle");
      ifsFilterEnable.Description = ResourceHelper.GetLocalizedString("Setting_Page_FilterViewDescr");
      cbFilterEnable.Text = ResourceHelper.GetLocalizedString("Setting_Page_FilterViewText");

      ifsFastSearch.Title = ResourceHelper.GetLocalizedString("Setting_Page_FastSearchTitle");
      ifsFastSearch.Description = ResourceHelper.GetLocalizedString("Setting_Page_FastSearchDescr");
      cbFastSearchEnable.Text = ResourceHelper.GetLocalizedString("Setting_Page_FastSearchEnable");
      ifcFastSearchFieldsPicker.LabelText = ResourceHelper.GetLocalizedString("Setting_Page_FastSearchFields");
      ifcFastSearchViews.LabelText = ResourceHelper.GetLocalizedString("FastSearch_View_Title");

      ifsTaxonomyPickerEnable.Title = ResourceHelper.GetLocalizedString("Setting_Page_TaxonomyPickerTitle");
      ifsTaxonomyPickerEnable.Description = ResourceHelper.GetLocalizedString("Setting_Page_TaxonomyPickerDescr");
      cbTaxonomyPickerEnable.Text = ResourceHelper.GetLocalizedString("Setting_Page_TaxonomyPickerText");

      ifsFileSizeLimit.Title = ResourceHelper.GetLocalizedString("Setting_Page_FileSizeTitle");
      ifsFileSizeLimit.Description = ResourceHelper.GetLocalizedString("Setting_Page_FileSizeDescr");
      ifcFileSizeLimit.LabelText = ResourceHelper.GetLocalizedString("Setting_Page_FileSizeText");

      ifsDisplayFieldName.Title = ResourceHelper.GetLocalizedString("Setting_Page_DisplayedFieldTitle");
      ifsDisplayFieldName.Description = ResourceHelper.GetLocalizedString("Setting_Page_DisplayedFieldDescr");
      ifcDisplayFieldName.LabelText = ResourceHelper.GetLocalizedString("Setting_Page_DisplayedFieldText");

      ifsIsLinkEnable.Title = ResourceHelper.GetLocalizedString("Setting_Page_LinkTitle");
      ifsIsLinkEnable.Description = ResourceHelper.GetLocalizedString("Setting_Page_LinkDescr");
      cbIsLinkEnable.Text = ResourceHelper.GetLocalizedString("Setting_Page_LinkText");

      ifsIsFileSizeDisplayed.Title = ResourceHelper.GetLocalizedString("Setting_Page_ShowFileSizeTitle");
      ifsIsFileSizeDisplayed.Description = ResourceHelper.GetLocalizedString("Setting_Page_ShowFileSizeDescr");
      cbIsFileSizeDisplayed.Text = ResourceHelper.GetLocalizedString("Setting_Page_ShowFileSizeText");

      ifsItemCount.Title = ResourceHelper.GetLocalizedString("Setting_Page_ItemCountTitle");
      ifsItemCount.Description = ResourceHelper.GetLocalizedString("Setting_Page_ItemCountDescr");
      ifcItemCount.LabelText = ResourceHelper.GetLocalizedString("Setting_Page_ItemCountText");

      ifsAllowedViews.Title = ResourceHelper.GetLocalizedString("Setting_Page_AllowedViewsTitle");
      ifsAllowedViews.Description = ResourceHelper.GetLocalizedString("Setting_Page_AllowedViewsDescr");
      ifcAllowedViews.LabelText = ResourceHelper.GetLocalizedString("Setting_Page_AllowedViewsText");

      ifsPreserveFolder.Title = ResourceHelper.GetLocalizedString("Setting_Page_PreserveFolderTitle");
      ifsPreserveFolder.Description = ResourceHelper.GetLocalizedString("Setting_Page_PreserveFolderDescr");
      cbPreserveFolder.Text = ResourceHelper.GetLocalizedString("Setting_Page_PreserveFolderText");

      ifsCheckoutFiles.Title = ResourceHelper.GetLocalizedString("Setting_Page_CheckoutFilesTitle");
      ifsCheckoutFiles.Description = ResourceHelper.GetLocalizedString("Setting_Page_CheckoutFilesDescr");
      cbCheckoutFiles.Text = ResourceHelper.GetLocalizedString("Setting_Page_CheckoutFilesText");

      ifsTempPath.Title = ResourceHelper.GetLocalizedString("Setting_Page_TempPathTitle");
      ifsTempPath.Description = ResourceHelper.GetLocalizedString("Setting_Page_TempPathDescr");
      ifcTempPath.LabelText = ResourceHelper.GetLocalizedString("Setting_Page_TempPathText");

      ifsAllowedLists.Title = ResourceHelper.GetLocalizedString("Setting_Page_AllowedListsTitle");
      ifsAllowedLists.Description = ResourceHelper.GetLocalizedString("Setting_Page_AllowedListsDescr");

      btnSave.Text = ResourceHelper.GetLocalizedString("Setting_Page_BtnSave");
      btnCancel.Text = ResourceHelper.GetLocalizedString("Setting_Page_BtnBack");
    }

    /// <summary>
    /// Builds a fresh ConfigItem rather than editing the loaded one. Any property not set here is
    /// stored with its ConfigItem default.
    /// </summary>
    private void BtnSaveClick(object sender, EventArgs e)
    {
      var config = new ConfigItem();
      config.FollowSetting = cbFollowWebSettings.Checked;

      long fileSize;
      // A blank or non-numeric entry fails TryParse and stores 0; for example "10MB" becomes 0.
      long.TryParse(txbFileSizeLimit.Text, out fileSize);
      config.FileSize = fileSize;
      config.IsEnableFastSearchView = cbFastSearchEnable.Checked;
      config.IsEnableFilterView = cbFilterEnable.Checked;
      config.IsEnableTaxonomyView = cbTaxonomyPickerEnable.Checked;
      config.IsFileSizeDisplayed = cbIsFileSizeDisplayed.Checked;
      config.IsLinkEnable = cbIsLinkEnable.Checked;
      config.IsPreserveFolders = cbPreserveFolder.Checked;
      config.CheckoutFiles = cbCheckoutFiles.Checked;

      int itemCount;
      // Same rule as the file size: "abc" or an empty box stores 0.
      int.TryParse(txbItemCount.Text, out itemCount);
      config.ItemCount = itemCount;
      config.TempPath = txbTempPath.Text;

      // Only list scope shows the view, display field and picker sections, so the other scopes
      // save defaults for these.
      if (configType == ConfigType.List)
      {
        config.ViewID = ddlDefaultView.SelectedValue;
        config.DisplayFieldName = ddlDisplayFieldName.SelectedValue;
        config.FastSearchFields = ((FieldsPicker)fieldsPicker).SelectedFields;
        config.AllowedViews = ((ViewsPicker)viewsPicker).SelectedViews;
        config.FastSearchViewID = ddlFastSearchViews.SelectedValue;
      }

      // The disable checkbox is shown, and therefore saved, only at site scope.
      if (configType == ConfigType.Site)
        config.IsDisable = cbDisable.Checked;

      // List types are saved only at the scopes that show the checkbox list.
      if (configType == ConfigType.Site || configType == ConfigType.Farm)
      {
        foreach (ListItem item in ddlAllowedListTypes.Items)
        {
          config.ListTypes.Set(item.Value, item.Selected);
        }
        // If no box is checked, ListType.All is set, so a saved site or farm configuration never
        // has an empty list type selection.
        if (!config.ListTypes.Values.Any(n => n))
          config.ListTypes.Set(ListType.All, true);
      }
      var configService = InitConfigService();

      try
      {
        // The JSON form is handed to a service built for the current scope, the same way OnLoad
        // builds its service.
        configService.Update(config.ToJson());
      }
      finally
      {
        if (configService != null)
          configService.Dispose();
      }

      // Reuses the cancel redirect to leave the page after saving.
      BtnCancelClick(null, null);
    }

    /// <summary>
    /// Picks the return page by scope: the web root for Farm, the site settings page for Site, and
    /// the list settings page for List. For List, the list id is URL-encoded into the query string.
    /// At List scope currentList must resolve, or reading its ID throws NullReferenceException.
    /// </summary>
    private void BtnCancelClick(object sender, EventArgs e)
    {
      var url = String.Empty;
      switch (configType)
      {
        case ConfigType.Farm:
          url = Web.Url;
          break;
        case ConfigType.Site:
          url = Web.Url + "/_layouts/settings.aspx";
          break;
        case ConfigType.List:
          url = Web.Url + "/_layouts/listedit.aspx?List=" + HttpUtility.UrlEncode(currentList.ID.ToString());
          break;
      }
      // The redirect goes through SPUtility, and it is the last step of both the save and the
      // cancel paths.
      SPUtility.Redirect(url, SPRedirectFlags.Default, HttpContext.Current);
    }

    /// <summary>
    /// First hides every scope-specific section, then shows only those for the given scope. List
    /// gets follow, default view, display field, both fast search pickers and allowed views; Site
    /// gets disable, follow and allowed list types; Farm gets temp path and allowed list types.
    /// Sections not named here stay visible at every scope.
    /// </summary>
    private void SetSectionsVisibility(ConfigType scope)
    {
      ifsTempPath.Visible = false;
      ifsAllowedLists.Visible = false;
      ifsDefaultView.Visible = false;
      ifsDisplayFieldName.Visible = false;
      ifcFastSearchFieldsPicker.Visible = false;
      ifcFastSearchViews.Visible = false;
      ifsAllowedViews.Visible = false;
      ifsDisable.Visible = false;
      ifsFollowWebSettings.Visible = false;

      if (scope == ConfigType.List)
      {
        ifsFollowWebSettings.Visible = true;
        ifsDefaultView.Visible = true;
        ifsDisplayFieldName.Visible = true;
        ifcFastSearchFieldsPicker.Visible = true;
        ifcFastSearchViews.Visible = true;
        ifsAllowedViews.Visible = true;
      }

      if (scope == ConfigType.Site)
      {
        ifsDisable.Visible = true;
        ifsFollowWebSettings.Visible = true;
        ifsAllowedLists.Visible = true;
      }

      if (scope == ConfigType.Farm)
      {
        ifsTempPath.Visible = true;
        ifsAllowedLists.Visible = true;
      }
    }

    /// <summary>
    /// Used only at list scope, after FillBasicProjectLists has filled the dropdowns that
    /// SelectItemIfExist searches. Picker selections are assigned to the user controls, and the
    /// shared values are then written with reinherit false.
    /// </summary>
    private void WriteToUi(ConfigItem config)
    {
      ddlDefaultView.SelectItemIfExist(config.ViewID);
      ddlDisplayFieldName.SelectItemIfExist(config.DisplayFieldName);
      ddlFastSearchViews.SelectItemIfExist(config.FastSearchViewID);
      ((FieldsPicker)fieldsPicker).SelectedFields = config.FastSearchFields;
      ((ViewsPicker)viewsPicker).SelectedViews = config.AllowedViews;

      WriteIfNotReinherit(config, false);
    }

    /// <summary>
    /// Copies the settings that every scope shows into the controls. When reinherit is true, the
    /// follow and disable checkboxes keep their current state. Numbers are written as text; for
    /// example an ItemCount of 0 shows as "0".
    /// </summary>
    private void WriteIfNotReinherit(ConfigItem config, bool reinherit)
    {
      if (!reinherit)
      {
        cbFollowWebSettings.Checked = config.FollowSetting;
        cbDisable.Checked = config.IsDisable;
      }

      cbFilterEnable.Checked = config.IsEnableFilterView;
      cbFastSearchEnable.Checked = config.IsEnableFastSearchView;
      cbTaxonomyPickerEnable.Checked = config.IsEnableTaxonomyView;
      txbFileSizeLimit.Text = config.FileSize.ToString();
      cbIsLinkEnable.Checked = config.IsLinkEnable;
      cbIsFileSizeDisplayed.Checked = config.IsFileSizeDisplayed;
      txbItemCount.Text = config.ItemCount.ToString();
      cbPreserveFolder.Checked = config.IsPreserveFolders;
      cbCheckoutFiles.Checked = config.CheckoutFiles;

      // The temp path is written at every scope, though its section is visible only at farm scope.
      txbTempPath.Text = config.TempPath;
    }



    /// <summary>
    /// The list-scope overload: it adds fixed labelled entries, then the current list's views and
    /// fields, and finally gives the list to both pickers. It reads currentList directly, so it
    /// needs a resolvable listId parameter.
    /// </summary>
    private void FillBasicProjectLists()
    {
      // The fast search view dropdown gets one fixed entry ahead of the list's real views.
      var item = new ListItem("[Not selected]", "5692601b-f9cd-43ae-aadd-70262227130e");
      ddlFastSearchViews.Items.Add(item);

      // The default view dropdown starts with five fixed labelled entries, followed by the list's
      // views.
      item = new ListItem("[TreeView]", "caf8f1d8-14a3-40c7-913a-4e429ec196a7");
      ddlDefaultView.Items.Add(item);
      ddlDefaultView.Items.Add(new ListItem("[CurrentView]", "00000000-0000-0000-0000-000000000000"));
      ddlDefaultView.Items.Add(new ListItem("[FastSearch]", "bcdca24d-78e6-4bc3-bb6e-ddcee356c0be"));
      ddlDefaultView.Items.Add(new ListItem("[FilterView]", "28399b91-b07a-4b78-8e6b-3d920c9b5275"));
      ddlDefaultView.Items.Add(new ListItem("[TaxonomyPicker]", "b75cb393-ab4e-41c0-bb83-dfad0c45c793"));
      //View list
      foreach (SPView view in currentList.Views)
      {
        // Hidden views are skipped, so neither dropdown offers them.
        if (!view.Hidden)
        {
          var itemView = new ListItem(view.Title, view.ID.ToString());
          ddlDefaultView.Items.Add(itemView);
          ddlFastSearchViews.Items.Add(new ListItem(view.Title, view.ID.ToString()));
        }
      }
      //Field list
      foreach (SPField fields in currentList.Fields)
      {
        // Only visible Text or File fields are offered, keyed by internal name, which is the value
        // saved as DisplayFieldName.
        if (!fields.Hidden)
          if (fields.Type == SPFieldType.Text || fields.Type == SPFieldType.File)
            ddlDisplayFieldName.Items.Add(new ListItem(fields.Title, fields.InternalName.ToString()));
      }
      ((FieldsPicker)fieldsPicker).List = currentList;
      ((ViewsPicker)viewsPicker).List = currentList;
    }

    /// <summary>
    /// Builds a Configuration for the current site collection from two id strings. The list id is
    /// the current list's when listId resolves, otherwise Guid.Empty; at Farm scope the web id is
    /// replaced by Guid.Empty. Callers own the returned object and dispose it in finally.
    /// </summary>
    private Configuration.Configuration InitConfigService()
    {
      string listId = Guid.Empty.ToString();

      // currentList reparses the query string and looks the list up again on each access, so this
      // line does two lookups.
      if (currentList != null)
        listId = currentList.ID.ToString();

      string webId = SPContext.Current.Web.ID.ToString();
      if (configType == ConfigType.Farm)
      {
        webId = Guid.Empty.ToString();
      }

      return new Configuration.Configuration(listId, SPContext.Current.Site, webId);
    }
  }
}
