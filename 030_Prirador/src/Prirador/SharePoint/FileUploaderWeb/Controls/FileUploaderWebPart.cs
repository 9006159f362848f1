/*
 * Renders a SharePoint web part that hosts a Silverlight uploader. Outside design and preview
 * mode, when LicensePageBase.CheckLicense returns true, it adds a container div and an inline
 * createSL script call. The personalized properties choose the target list, the folder, default
 * field values and the resize and unzip options. CreateSilverlightObject packs these into a Base64
 * settings blob inside a comma-separated init string. CurrentList opens an SPSite/SPWeb pair that
 * stays in fields until Dispose. SourceFolderUrl and the default-value helpers read the current
 * request's query string, so they need an HTTP context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Globalization;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Resources;
using System.Reflection;
using System.Text.RegularExpressions;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;


namespace Prirador.SharePoint.FileUploaderWeb.Controls {
  /// <summary>
  /// Every property is marked WebBrowsable(false) and Storage.Personal, so values are stored per
  /// user and edited through the parts returned by GetToolParts and CreateEditorParts, not the
  /// default property grid.
  /// </summary>
  public class FileUploaderWebPart : Microsoft.SharePoint.WebPartPages.WebPart {
    /// <summary>
    /// One ID is used both to create the container div and to find it again in
    /// CreateSilverlightObject; the two must stay equal.
    /// </summary>
    private const string _silverlightDivName = "silverlightHost";
    /// <summary>
    /// CreateSilverlightObject appends the assembly file version as a query string, so a new build
    /// gives a new URL.
    /// </summary>
    private const string _xapLocation = "/_layouts/15/Prirador.SharePoint.FileUploader/Prirador.SharePoint.FileUploader.xap";

    /// <summary>
    /// Sets the starting values for a fresh instance; stored personalization is applied on top of
    /// these. Properties not set here start at the type default: MaxFileSize and MaxUploadLimit are
    /// 0, and AllowedTypes, Comment, RedirectUrl and DefaultValues are null.
    /// </summary>
    public FileUploaderWebPart() {
      ListName = string.Empty;
      FolderPath = string.Empty;
      CheckRequiredFields = true;
      Overwrite = true;
      ShowOverwriteOption = true;
      AllowChangeDestFolder = true;
      ReplaceInvalidChars = true;
      ResizeEnable = false;
      ResizeMode = 1;
      ResizeMode0NewWidth = 800;
      ResizeMode0NewHeight = 600;
      ResizeMode1Percent = 50;
      ResizeMode2SideType = 0;
      ResizeMode2Pixels = 100;
      DisplayResizeControl = true;
      DisplayUnzipControl = true;
      UnzipEnable = false;
      UnzipOverwrite = true;
      UnzipDeleteArchive = true;
      UnzipKeepDateTime = true;
    }

    [WebBrowsable(false)]
    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    public string SiteName {
      get {
        if (string.IsNullOrEmpty(_siteName)) {
          _siteName = SPContext.Current.Web.Url;
        }
        _siteName = _siteName.TrimEnd('/');
        return _siteName;
      }
      set {
        _siteName = value;
      }
    }
    private string _siteName;

    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    [WebBrowsable(false)]
    public bool UploadAttachment {
      get;
      set;
    }

    /// <summary>
    /// Read by CurrentList as a GUID string; any other text makes CurrentList return null.
    /// </summary>
    [WebBrowsable(false)]
    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    public string ListName {
      get;
      set;
    }

    /// <summary>
    /// Passed to the client as the id parameter, next to attach=UploadAttachment.
    /// </summary>
    [WebBrowsable(false)]
    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    public int ListItemId {
      get;
      set;
    }

    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    [WebBrowsable(false)]
    public string FolderPath {
      get;
      set;
    }

    [WebBrowsable(false)]
    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    public string RedirectUrl {
      get;
      set;
    }

    /// <summary>
    /// Lines of Name=Value. When empty, CreateDefaultValues builds the lines from the list's own
    /// field defaults instead.
    /// </summary>
    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    [WebBrowsable(false)]
    public string DefaultValues {
      get;
      set;
    }

    [WebBrowsable(false)]
    [WebPartStorage(Storage.Personal)]
    [Personalizable(true)]
    public bool CheckRequiredFields {
      get;
      set;
    }

    [WebBrowsable(false)]
    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    public bool Overwrite {
      get;
      set;
    }

    [WebBrowsable(false)]
    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    public bool ShowOverwriteOption {
      get;
      set;
    }

    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    [WebBrowsable(false)]
    public bool AllowChangeDestFolder {
      get;
      set;
    }

    [WebBrowsable(false)]
    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    public bool ReplaceInvalidChars {
      get;
      set;
    }

    [WebBrowsable(false)]
    [WebPartStorage(Storage.Personal)]
    [Personalizable(true)]
    public int MaxFileSize {
      get;
      set;
    }

    [WebBrowsable(false)]
    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    public int MaxUploadLimit {
      get;
      set;
    }

    [WebBrowsable(false)]
    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    public string AllowedTypes {
      get;
      set;
    }

    /// <summary>
    /// An empty value renders the plugin 450 high.
    /// </summary>
    [Personalizable(true)]
    [WebBrowsable(false)]
    [WebPartStorage(Storage.Personal)]
    public string SilverlightHeight {
      get;
      set;
    }

    [WebBrowsable(false)]
    [WebPartStorage(Storage.Personal)]
    [Personalizable(true)]
    public string Comment {
      get;
      set;
    }

    [WebBrowsable(false)]
    [WebPartStorage(Storage.Personal)]
    [Personalizable(true)]
    public bool ResizeEnable {
      get;
      set;
    }

    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    [WebBrowsable(false)]
    public int ResizeMode {
      get;
      set;
    }

    [WebBrowsable(false)]
    [WebPartStorage(Storage.Personal)]
    [Personalizable(true)]
    public int ResizeMode0NewWidth {
      get;
      set;
    }

    [WebBrowsable(false)]
    [WebPartStorage(Storage.Personal)]
    [Personalizable(true)]
    public int ResizeMode0NewHeight {
      get;
      set;
    }

    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    [WebBrowsable(false)]
    public bool ResizeMode0SmartCroppingEnable {
      get;
      set;
    }

    [WebBrowsable(false)]
    [WebPartStorage(Storage.Personal)]
    [Personalizable(true)]
    public int ResizeMode1Percent {
      get;
      set;
    }

    [Personalizable(true)]
    [WebBrowsable(false)]
    [WebPartStorage(Storage.Personal)]
    public int ResizeMode2SideType {
      get;
      set;
    }

    [Personalizable(true)]
    [WebBrowsable(false)]
    [WebPartStorage(Storage.Personal)]
    public int ResizeMode2Pixels {
      get;
      set;
    }

    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    [WebBrowsable(false)]
    public bool DisplayResizeControl {
      get;
      set;
    }

    [WebBrowsable(false)]
    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    public bool DisplayUnzipControl {
      get;
      set;
    }

    [WebPartStorage(Storage.Personal)]
    [WebBrowsable(false)]
    [Personalizable(true)]
    public bool UnzipEnable {
      get;
      set;
    }

    [WebBrowsable(false)]
    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    public bool UnzipOverwrite {
      get;
      set;
    }

    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    [WebBrowsable(false)]
    public bool UnzipDeleteArchive {
      get;
      set;
    }

    [Personalizable(true)]
    [WebPartStorage(Storage.Personal)]
    [WebBrowsable(false)]
    public bool UnzipKeepDateTime {
      get;
      set;
    }

    [WebBrowsable(false)]
    [WebPartStorage(Storage.Personal)]
    [Personalizable(true)]
    public bool ShowSetAllFilesProperties {
      get {
        return showSetAllFilesProperties;
      }
      set {
        showSetAllFilesProperties = value;
      }
    }
    /// <summary>
    /// Backing field initialized to true, so the option is shown unless personalization turns it
    /// off.
    /// </summary>
    private bool showSetAllFilesProperties = true;

    private SPList CurrentList {
      // Resolved once and cached. On failure, such as an unreachable site or a ListName that is
      // not a GUID, the exception is swallowed, null is returned and the lookup is tried again on
      // the next access.
      get {
        if (_currentList == null) {
          try {
            using (SPSite oSPSite = new SPSite(SiteName)) {
              using (SPWeb oSPWeb = oSPSite.OpenWeb()) {
                // The site is reopened by ID in the current request's URL zone and kept in fields.
                // The list then stays usable after the using blocks dispose the first site and
                // web.
                _elevatedSite = new SPSite(oSPSite.ID, SPContext.Current.Site.Zone);
                _elevatedWeb = _elevatedSite.OpenWeb(oSPWeb.ID);
                _currentList = _elevatedWeb.Lists[new Guid(ListName)];
              }
            }
          }
          catch (Exception) {
          }
        }
        return _currentList;
      }
    }
    private SPList _currentList;
    private SPSite _elevatedSite;
    private SPWeb _elevatedWeb;

    /// <summary>
    /// Releases the site and web opened by CurrentList. The fields are nulled so a second Dispose
    /// call does nothing.
    /// </summary>
    public override void Dispose() {
      if (_elevatedWeb != null) {
        _elevatedWeb.Dispose();
        _elevatedWeb = null;
      }
      if (_elevatedSite != null) {
        _elevatedSite.Dispose();
        _elevatedSite = null;
      }
      base.Dispose();
    }

    private string SourceFolderUrl {
      // Callers must check CurrentList for null first, because this getter dereferences it
      // directly. CreateSilverlightObject does that check.
      get {
        if (_sourceFolderUrl == null) {
          string sourceFolderUrl = CurrentList.ParentWeb.Url + "/" + CurrentList.RootFolder.Url;

          // The DestFolder query value wins, then vti_DestFolder, then the FolderPath property,
          // then RootFolder.
          string destFolder = Page.Request.QueryString["DestFolder"];
          if (string.IsNullOrEmpty(destFolder)) {
            destFolder = Page.Request.QueryString["vti_DestFolder"];
          }
          if (!string.IsNullOrEmpty(destFolder)) {
            // Normalizes separators and drops empty segments, so "\Docs\\Reports/" becomes
            // "Docs/Reports", which is appended below the root folder.
            string fpFolder = string.Join("/", destFolder.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries));
            if (!string.IsNullOrEmpty(fpFolder)) {
              sourceFolderUrl += "/" + fpFolder;
            }
          }
          else if (!string.IsNullOrEmpty(FolderPath)) {
            string fpFolder = string.Join("/", FolderPath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries));
            // Tags are resolved after normalizing, so a query value substituted here keeps any
            // slashes exactly as given.
            fpFolder = FileUploaderWebPart.ResolveActiveTags(fpFolder);
            if (!string.IsNullOrEmpty(fpFolder)) {
              sourceFolderUrl += "/" + fpFolder;
            }
          }
          else {
            string rootFolder = Page.Request.QueryString["RootFolder"];
            if (!string.IsNullOrEmpty(rootFolder)) {
              try {
                SPFolder folder = CurrentList.ParentWeb.GetFolder(rootFolder);
                // RootFolder replaces the whole URL, not just a suffix, and only when it points at
                // a folder of this same list.
                if (folder.ParentListId == CurrentList.ID) {
                  sourceFolderUrl = CurrentList.ParentWeb.Url + "/" + folder.Url;
                }
              }
              catch (Exception ex) {
                Debug.Fail(ex.Message);
              }
            }
          }

          try {
            // The value is cached only if the folder exists. Otherwise the getter returns null, is
            // recomputed on the next access, and CreateSilverlightObject shows the invalid-path
            // message.
            SPFolder currentFolder = CurrentList.ParentWeb.GetFolder(sourceFolderUrl);
            if (currentFolder != null && currentFolder.Exists) {
              _sourceFolderUrl = sourceFolderUrl;
            }
          }
          catch {
          }
        }
        return _sourceFolderUrl;
      }
    }
    private string _sourceFolderUrl;

    protected override void CreateChildControls() {
      // The placeholder is added first; the design and preview markup goes into it, and it is
      // handed to the license check.
      PlaceHolder placeHolder = new PlaceHolder();
      this.Controls.Add(placeHolder);

      // Design and preview mode return early with static markup and skip base.CreateChildControls.
      if (DesignMode) {
        HtmlGenericControl divHost = new HtmlGenericControl("div");
        divHost.ID = "divDesignMode";
        divHost.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", "Design Mode");
        placeHolder.Controls.AddAt(0, divHost);
        return;
      }
      else if (this.Parent is WebPartPreview) {
        HtmlGenericControl divHost = new HtmlGenericControl("div");
        divHost.ID = "divDesignMode";
        divHost.InnerHtml = string.Format("<img alt='{0}' title='{0}' src='{1}' border='0' />", "Prirador WebPart Preview", ResolveClientUrl("~/_layouts/15/images/Prirador.SharePoint.FileUploader/Prirador.WebPart.Preview.PNG"));
        placeHolder.Controls.AddAt(0, divHost);
        return;
      }

      LicensePageBase licensePage = new LicensePageBase();
      if (LicensePageBase.CheckLicense(licensePage, placeHolder, true)) {
        // The container must be created before CreateSilverlightObject, which finds it by ID and
        // adds nothing if it is missing.
        CreateSilverlightContainer();
        CreateSilverlightObject();
      }
      base.CreateChildControls();
    }

    private void CreateSilverlightContainer() {
      HtmlGenericControl div = new HtmlGenericControl("div");
      div.ID = _silverlightDivName;
      div.Style.Add(HtmlTextWriterStyle.Width, "100%");
      div.Style.Add(HtmlTextWriterStyle.Height, "100%");
      this.Controls.Add(div);
    }

    protected override void OnLoad(EventArgs e) {
      base.OnLoad(e);
    }

    protected override void OnPreRender(EventArgs e) {
      //Do not render client scripts at design and preview mode.
      if (DesignMode || this.Parent is WebPartPreview) {
        return;
      }
      RegisterSilverlightClientScripts();
      base.OnPreRender(e);
    }

    /// <summary>
    /// Adds two script includes to the page under the keys sl_javascript and spsl_javascript. The
    /// IsClientScriptIncludeRegistered checks skip a key that is already registered.
    /// </summary>
    private void RegisterSilverlightClientScripts() {
      ClientScriptManager cs = Page.ClientScript;
      if (!cs.IsClientScriptIncludeRegistered("sl_javascript")) {
        cs.RegisterClientScriptInclude(GetType(), "sl_javascript", "/_layouts/15/Prirador.SharePoint.FileUploader/Silverlight.js");
      }
      if (!cs.IsClientScriptIncludeRegistered("spsl_javascript")) {
        cs.RegisterClientScriptInclude(GetType(), "spsl_javascript", "/_layouts/15/Prirador.SharePoint.FileUploader/SpSilverlight.js");
      }
    }

    /// <summary>
    /// With no configured values, each field that MetaInfoUtility.ShowField accepts and that has a
    /// non-empty default gives a "Title=Default" line; query-string values are not read in this
    /// branch. Configured values get the vti_ query values appended and their [QueryString:...]
    /// tags resolved. Both results then pass through ConvertDefaultValueNamesToInternalName.
    /// </summary>
    internal static string CreateDefaultValues(SPList currentList, string defaultValues) {
      if (string.IsNullOrEmpty(defaultValues)) {
        StringBuilder sb = new StringBuilder();
        foreach (SPField field in currentList.Fields) {
          if (MetaInfoUtility.ShowField(field) && !string.IsNullOrEmpty(field.DefaultValue)) {
            sb.AppendLine(field.Title + "=" + field.DefaultValue);
          }
        }
        defaultValues = sb.ToString();
      }
      else {
        //Its new version web part and we support input values in HTTP querystring
        defaultValues += ReadDefaultValueFromQueryString();
        defaultValues = ResolveActiveTags(defaultValues);
      }
      defaultValues = ConvertDefaultValueNamesToInternalName(currentList, defaultValues);
      return defaultValues;
    }

    /// <summary>
    /// Returns "" when there is no HTTP context. Each match is written on a new line, so the result
    /// can be appended straight after the configured lines.
    /// </summary>
    private static string ReadDefaultValueFromQueryString() {
      StringBuilder sb = new StringBuilder();
      if (HttpContext.Current != null) {
        foreach (string key in HttpContext.Current.Request.QueryString.Keys) {
          // vti_title is kept whole; other vti_ keys lose the prefix, so "?vti_Category=Blue"
          // yields "Category=Blue". A null key, from a bare query token, fails both tests and is
          // skipped.
          if (string.Equals(key, "vti_title", StringComparison.OrdinalIgnoreCase)) {
            string internalName = key;
            string internalValue = HttpContext.Current.Request.QueryString[key];
            sb.AppendLine();
            sb.AppendFormat("{0}={1}", internalName, internalValue);
          }
          else if (key != null && key.StartsWith("vti_", StringComparison.OrdinalIgnoreCase)) {
            string internalName = key.Substring("vti_".Length);
            string internalValue = HttpContext.Current.Request.QueryString[key];
            sb.AppendLine();
            sb.AppendFormat("{0}={1}", internalName, internalValue);
          }
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Each line is split at its first '=', so values may contain '='. Blank lines and lines
    /// without '=' are dropped.
    /// </summary>
    private static string ConvertDefaultValueNamesToInternalName(SPList currentList, string defaultValues) {
      if (string.IsNullOrEmpty(defaultValues)) {
        return string.Empty;
      }
      StringBuilder sb = new StringBuilder();
      string[] headers = defaultValues.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
      foreach (string header in headers) {
        int pos = header.IndexOf('=');
        if (pos != -1) {
          string name = header.Substring(0, pos);
          string value = header.Substring(pos + 1);
          if (sb.Length > 0) {
            sb.AppendLine();
          }
          try {
            // [CurrentUser] becomes "ID;#Name" for the signed-in user, e.g. user 7 gives "7;#"
            // followed by the display name. Without a context or user, the token is left as
            // written.
            int userPos = value.IndexOf("[CurrentUser]");
            if (SPContext.Current != null && SPContext.Current.Web.CurrentUser != null && userPos >= 0) {
              value = value.Replace("[CurrentUser]", SPContext.Current.Web.CurrentUser.ID.ToString(CultureInfo.InvariantCulture) + ";#" + SPContext.Current.Web.CurrentUser.Name);
            }
            // Only the exact, case-sensitive name vti_title passes through unchanged. Other names
            // are looked up by GetField and written as the field's GUID string; a name that
            // matches no field throws, and that entry is silently skipped.
            if (name == "vti_title") {
              sb.AppendFormat("{0}={1}", name, value);
            }
            else {
              sb.AppendFormat("{0}={1}", SPHelper.GuidToSharePointString(currentList.Fields.GetField(name).Id), value);
            }
          }
          catch (Exception) {
          }
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Replaces each [QueryString:key] tag, with the tag word matched case-insensitively, by that
    /// query value. With "?dept=Sales", "Reports/[QueryString:dept]" becomes "Reports/Sales".
    /// </summary>
    internal static string ResolveActiveTags(string str) {
      if (string.IsNullOrEmpty(str)) {
        return string.Empty;
      }
      string resolvedString = Regex.Replace(str, @"\[QueryString:(?<value>[^]]+)]", new MatchEvaluator(ResolveActiveTagsEvaluator), RegexOptions.IgnoreCase);
      return resolvedString;
    }

    private static string ResolveActiveTagsEvaluator(Match match) {
      string value = match.Groups["value"].Value;
      // Requires a current HTTP context. A missing key resolves to an empty string rather than
      // leaving the tag in place.
      string resolvedValue = HttpContext.Current.Request.QueryString[value];
      if (resolvedValue == null) {
        return string.Empty;
      }
      return resolvedValue;
    }

    private void CreateSilverlightObject() {
      HtmlGenericControl divSilverlightControl = (HtmlGenericControl)FindControl(_silverlightDivName);
      if (divSilverlightControl != null) {
        // Each unusable state adds a help message with a link that opens the tool pane, and no
        // plugin.
        if (CurrentList == null) {
          Controls.Add(new LiteralControl("<div class=\"UserGeneric\">To link to an document libray, <a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + ID + "');\">open the tool pane</a> and then select document libary.<p/></div>"));
          return;
        }
        if (string.IsNullOrEmpty(SourceFolderUrl)) {
          Controls.Add(new LiteralControl("<div class=\"UserGeneric\">Invalid destination folder path, <a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + ID + "');\">open the tool pane</a> and then select correct path.<p/></div>"));
          return;
        }

        SettingsListItemAdvanced settings = new SettingsListItemAdvanced();
        settings.ReplaceInvalidChars = ReplaceInvalidChars;
        settings.MaxFileSize = MaxFileSize;
        settings.ShowSetAllFilesProperties = ShowSetAllFilesProperties;
        settings.MaxUploadLimit = MaxUploadLimit;
        settings.AllowedTypes = AllowedTypes;
        settings.Comment = Comment;
        settings.ResizeEnable = ResizeEnable;
        settings.ResizeMode = ResizeMode;
        settings.ResizeMode0NewWidth = ResizeMode0NewWidth;
        settings.ResizeMode0NewHeight = ResizeMode0NewHeight;
        settings.ResizeMode0SmartCroppingEnable = ResizeMode0SmartCroppingEnable;
        settings.ResizeMode1Percent = ResizeMode1Percent;
        settings.ResizeMode2SideType = ResizeMode2SideType;
        settings.ResizeMode2Pixels = ResizeMode2Pixels;
        settings.ShowOverwriteOption = ShowOverwriteOption;

        settings.DisplayResizeControl = DisplayResizeControl;
        settings.DisplayUnzipControl = DisplayUnzipControl;
        settings.UnzipArchive = UnzipEnable;

        settings.UnzipArchive = UnzipEnable;
        settings.UnzipOverwrite = UnzipOverwrite;
        settings.UnzipDeleteArchive = UnzipDeleteArchive;
        settings.UnzipKeepDateTime = UnzipKeepDateTime;

        // Attachment mode always disables unzipping. List mode disables it only when
        // ZipUtility.IsValid fails, and only list mode sends default values.
        if (!UploadAttachment) {
          settings.DefaultValues = CreateDefaultValues(CurrentList, DefaultValues);
          if (!ZipUtility.IsValid()) {
            settings.DisplayUnzipControl = false;
            settings.UnzipArchive = false;
          }
        }
        else {
          settings.DisplayUnzipControl = false;
          settings.UnzipArchive = false;
        }

        // UrlPathEncode leaves ' , and + as they are. They are escaped by hand because the value
        // ends up inside a comma-separated list in a single-quoted script argument. UrlEncode
        // below then encodes the result a second time.
        string encSourceFolder = HttpUtility.UrlPathEncode(SourceFolderUrl);
        encSourceFolder = encSourceFolder.Replace("'", "%27");
        encSourceFolder = encSourceFolder.Replace(",", "%2C");
        encSourceFolder = encSourceFolder.Replace("+", "%2B");

        // Base64 output has no commas or quotes, so the serialized settings can sit in the init
        // string without further escaping.
        string endSettings = Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.Serialize()));
        string siteUrl = CurrentList.ParentWeb.Url;

        string lcid = string.Empty;
        if (string.IsNullOrEmpty(lcid)) {
          lcid = ResourceHelper.CurrentUICulture().ToString();
        }
        // cType and mdata stay empty, so the metafields and defaultValues init slots are always
        // empty. The computed defaults travel only inside the settings blob.
        string cType = string.Empty;
        string mdata = string.Empty;

        // The placeholders are not in order: listid is {13}, id is {9} and xs is {12}. Keep the
        // argument list aligned with them. Boolean values render as True or False.
        string initParams = string.Format("siteurl={0},source={1},listid={13},id={9},attach={10},versions={2},redirectUrl={3},lcid={4},metafields={5},defaultValues={6},checkRF={7},overwrite={8},chfolder={11},xs={12}",
          HttpUtility.UrlEncode(siteUrl),
          HttpUtility.UrlEncode(encSourceFolder),
          CurrentList.EnableVersioning,
          HttpUtility.UrlEncode(ResolveActiveTags(RedirectUrl)),
          lcid,
          cType,
          mdata,
          CheckRequiredFields,
          Overwrite,
          ListItemId,
          UploadAttachment,
          AllowChangeDestFolder,
          endSettings,
          CurrentList.ID
        );

        FileVersionInfo v = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        string buildNumber = v.FileVersion.ToString();

        // createSL receives the container's client ID, the width "100%", the height, the versioned
        // xap URL and the init string, in that order.
        string content = string.Format(@"<script type=""text/javascript"">createSL('{4}', '{2}', '{3}', '{0}', '{1}');</script>",
          _xapLocation + "?" + buildNumber, // param 0
          initParams, // param 1
          "100%", // param 2
          string.IsNullOrEmpty(SilverlightHeight) ? "450" : SilverlightHeight, // param 3
          divSilverlightControl.ClientID // param 4
        );
        LiteralControl ctrl = new LiteralControl(content);

        Controls.Add(ctrl);
      }
    }

    #region ToolBox
    public override ToolPart[] GetToolParts() {
      // The custom property tool part is listed before the standard WebPartToolPart, so it appears
      // first in the tool pane.
      List<ToolPart> toolParts = new List<ToolPart>();
      WebPartToolPart webPartToolPart = new WebPartToolPart();
      CustomPropertyToolPart customToolPart = new CustomPropertyToolPart();
      toolParts.Add(customToolPart);
      toolParts.Add(webPartToolPart);

      return toolParts.ToArray();
    }

    public override EditorPartCollection CreateEditorParts() {
      List<EditorPart> partsList = new List<EditorPart>();
      // The part IDs are built from this web part's ID, so two instances on a page do not collide.
      // The data source part opens expanded and the about part starts minimized.
      var editorPart = new Prirador.SharePoint.FileUploaderWeb.Controls.ToolParts.DataSourceToolPart(this.ID + "DataSource", "Data source");
      editorPart.CollapseState = System.Web.UI.WebControls.WebParts.PartChromeState.Normal;
      partsList.Add(editorPart);
      var aboutPart = new Prirador.SharePoint.FileUploaderWeb.Controls.ToolParts.AboutToolPart(this.ID + "About", "About");
      aboutPart.CollapseState = System.Web.UI.WebControls.WebParts.PartChromeState.Minimized;
      partsList.Add(aboutPart);
      return new EditorPartCollection(partsList);
    }
    #endregion
  }
}
