/*
 * Renders a PriradorTreeControl for one folder and one list chosen in the tool pane. Their GUIDs,
 * together with the site URL, view ID and return URL, are stored as personalizable string
 * properties. CreateChildControls calls BuildTree, which resolves the folder and the list by GUID.
 * It then either shows a message asking the user to open the tool pane, or configures and builds
 * the tree control. Every SPSite and SPWeb opened along the way is kept in _spObjects so the
 * returned folder and list stay usable until OnUnload disposes them. Once an exception is handled,
 * _exceptionRaised skips later child creation and loading, and the part shows only the error
 * message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web;
using Prirador.SharePoint.FileDeleter.Helpers;


namespace Prirador.SharePoint.FileDeleter.UI.WebControls.WebParts
{
    [Guid("496d28dc-229d-45ac-a795-44bb32a69751")]
    public class FileDeleterWebPart : LicensePartBase
    {
        /// <summary>
        /// exception raised
        /// </summary>
        private bool _exceptionRaised;

        /// <summary>
        /// _vtc
        /// </summary>
        private PriradorTreeControl _vtc;        

        /// <summary>
        /// _phLinkMessage
        /// </summary>
        private PlaceHolder _phLinkMessage;

        /// <summary>
        /// _siteName
        /// </summary>
        private string _siteName;

        /// <summary>
        /// _listSource
        /// </summary>
        private string _listSource;

        /// <summary>
        /// _listViewSource
        /// </summary>
        private string _listViewSource;

        /// <summary>
        /// _redirectUrl
        /// </summary>
        private string _redirectUrl;

        /// <summary>
        /// site and web objects kept open while the tree uses them
        /// </summary>
        private readonly List<IDisposable> _spObjects = new List<IDisposable>();

        #region Configurations

        /// <summary>
        /// _libFolder
        /// </summary>
        private string _libFolder = string.Empty;

        /// <summary>
        /// library folder
        /// </summary>
        [WebBrowsable(false), Personalizable(true), WebPartStorage(Storage.Personal)]
        public string LibFolder
        {
            get
            {
                // Null and empty both come back as an empty string. BuildTree then fails to parse
                // that as a GUID and treats the folder as missing.
                return string.IsNullOrEmpty(this._libFolder) ? string.Empty
                        : this._libFolder;
            }
            set
            {
                this._libFolder = value;
            }
        }

        /// <summary>
        /// site name
        /// </summary>
        [WebBrowsable(false), Personalizable(true), WebPartStorage(Storage.Personal)]
        public string SiteName
        {
            get
            {
                // Falls back to the current web's URL and keeps it in the field, so an unset site
                // name means the page's own web.
                if (string.IsNullOrEmpty(this._siteName))
                {
                    this._siteName = SPContext.Current.Web.Url;
                }
                return this._siteName;
            }
            set
            {
                this._siteName = value;
            }
        }

        /// <summary>
        /// ListSource
        /// </summary>
        [WebBrowsable(false), Personalizable(true), WebPartStorage(Storage.Personal)]
        public string ListSource
        {
            get
            {
                return string.IsNullOrEmpty(this._listSource) ? string.Empty
                        : this._listSource;
            }
            set
            {
                this._listSource = value;
            }
        }

        /// <summary>
        /// ListViewSource
        /// </summary>
        [WebBrowsable(false), Personalizable(true), WebPartStorage(Storage.Personal)]
        public string ListViewSource
        {
            get
            {
                return string.IsNullOrEmpty(this._listViewSource) ? string.Empty
                        : this._listViewSource;
            }
            set
            {
                this._listViewSource = value;
            }
        }

        /// <summary>
        /// RedirectUrl
        /// </summary>
        [WebBrowsable(false), Personalizable(true), WebPartStorage(Storage.Personal)]
        public string RedirectUrl
        {
            get
            {
                return string.IsNullOrEmpty(this._redirectUrl) ? string.Empty
                        : this._redirectUrl;
            }
            set
            {
                this._redirectUrl = value;
            }
        }

        #endregion

        /// <summary>
        /// constructor
        /// </summary>
        public FileDeleterWebPart()
        {
            // All properties, personal ones included, go into exported web part files.
            this.ExportMode = WebPartExportMode.All;
        }

        /// <summary>
        /// Create Child Controls
        /// </summary>
        protected override void CreateChildControls()
        {
            // After HandleException has run, the flag skips tree building, so the error message
            // placed in Controls is not replaced.
            if (!_exceptionRaised)
            {
                try
                {
                    base.CreateChildControls();

                    // Errors from opening the folder's site, parsing the view GUID or building the
                    // tree end up in HandleException.
                    BuildTree();
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }

        /// <summary>
        /// On load
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            if (!_exceptionRaised)
            {
                try
                {
                    base.OnLoad(e);
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }

        /// <summary>
        /// On unload
        /// </summary>
        /// <param name="e"></param>
        protected override void OnUnload(EventArgs e)
        {
            // Disposes in reverse order of opening, so each SPWeb goes before the SPSite it came
            // from. The list is then cleared so nothing is disposed twice.
            for (int i = this._spObjects.Count - 1; i >= 0; i--)
            {
                this._spObjects[i].Dispose();
            }
            this._spObjects.Clear();
            base.OnUnload(e);
        }

        /// <summary>
        /// Handle Exception
        /// </summary>
        /// <param name="e">Exception</param>
        private void HandleException(Exception e)
        {
            this._exceptionRaised = true;
            // Removes the tree and any link message so that only the exception message renders.
            this.Controls.Clear();
            this.Controls.Add(new LiteralControl(e.Message));
        }

        /// <summary>
        /// The tool part's UI is implemented by the custom editor parts collection passed back from this method override. These section appear in the tool part accordion in the order they are added to the collection before being passed back.
        /// </summary>
        /// <returns>EditorPartCollection</returns>
        public override EditorPartCollection CreateEditorParts()
        {
            List<EditorPart> editorParts = new List<EditorPart>();            
            // The editor part's ID is this part's ID plus "EDataSource", which keeps it distinct
            // for each instance of the part on a page.
            FileDeleterEditorPart fileDeleterSource = new FileDeleterEditorPart(this.ID + "EDataSource", "Data source");
            // Shown expanded rather than collapsed in the tool pane.
            fileDeleterSource.CollapseState = PartChromeState.Normal;
            editorParts.Add(fileDeleterSource);
            EditorPartCollection editorCollection = new EditorPartCollection(editorParts);
            return editorCollection;
        }

        /// <summary>
        /// This method Gets an array of EditorParts that make up the WebPart tool pane. Used by WebPart infrastructure.
        /// </summary>
        /// <returns>ToolParts array</returns>
        public override ToolPart[] GetToolParts()
        {
            ToolPart[] toolparts = new ToolPart[2];
            WebPartToolPart webToolPart = new WebPartToolPart();
            CustomPropertyToolPart customPropertyToolPart = new CustomPropertyToolPart();
            // Array order sets display order: the custom property tool part comes first and the
            // standard web part tool part second.
            toolparts[0] = customPropertyToolPart;
            toolparts[1] = webToolPart;
            return toolparts;
        }
        
        /// <summary>
        /// build tree control
        /// </summary>
        internal void BuildTree()
        {
            // Each call opens two sites and two webs, one of each for the folder and one of each
            // for the list. All four stay open until unload.
            SPFolder folder = GetFolderToUpload(this.SiteName, this.LibFolder);
            SPList list = GetListSource(this.SiteName, this.ListSource);
            // An unset, malformed or unknown folder or list GUID, or an access-denied error, leads
            // to this branch.
            if (folder == null || list == null)
            {
                if (this._vtc != null)
                {
                    this._vtc.Visible = false;
                }
                // The message placeholder is created and added only once and then reused. Its link
                // calls the tool pane script with this part's ID.
                if (this._phLinkMessage == null)
                {
                    this._phLinkMessage = new PlaceHolder();
                    this._phLinkMessage.Controls.Add(new LiteralControl("<div class=\"UserGeneric\">"
                    + "To link to an document libray, <a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + this.ID + "');\">"
                    + "open the tool pane</a> and then select document libary."
                    + "<p/></div>"));
                    this.Controls.Add(this._phLinkMessage);
                }
            }
            else
            {
                // Hides a message left over from an earlier call so that the message and the tree
                // are not both shown.
                if (this._phLinkMessage != null)
                {
                    this._phLinkMessage.Visible = false;
                }
                bool isLoaded = true;
                if (this._vtc == null)
                {
                    // Loaded from the control template only the first time; isLoaded set to false
                    // marks that the control still has to be added to Controls.
                    this._vtc = this.Page.LoadControl("/_controltemplates/15/Prirador.SharePoint.FileDeleter/PriradorTreeControl.ascx") as PriradorTreeControl;
                    isLoaded = false;
                }
                // A fixed ID gives the tree the same ID on every request.
                this._vtc.ID = "vtc";
                this._vtc.IsDialogMode = true;
                this._vtc.CurrentFolder = folder;
                this._vtc.RootNavigateUrl = folder.ParentWeb.Url + "/" + folder.Url;
                // Empty means no view. A non-empty value that is not a GUID throws, and
                // CreateChildControls turns that into the error message.
                this._vtc.SelectedViewId = string.IsNullOrEmpty(this.ListViewSource) ? Guid.Empty : new Guid(this.ListViewSource);
                this._vtc.ReturnUrl = this.RedirectUrl;
                this._vtc.SiteUrl = this.SiteName;
                this._vtc.CurrentList = list;
                this._vtc.ListId = list.ID;
                // Settings are read from the chosen list, the same per-list store the settings
                // page saves into.
                this._vtc.Settings = SettingsListHelper.GetSettings(list);

                if (isLoaded)
                {
                    this._vtc.BuildTree();
                }
                else
                {
                    // A new control joins the control tree before BuildTree runs. A control that
                    // already exists is already in Controls and is only rebuilt.
                    this.Controls.Add(this._vtc);
                    this._vtc.BuildTree();
                }
            }
        }

        /// <summary>
        /// get target folder to upload from folder url
        /// </summary>
        /// <param name="libFolder"></param>
        /// <returns></returns>
        private SPFolder GetFolderToUpload(string siteName, string libFolder)
        {
            // Opened outside the try, so a bad site URL throws out of this method and reaches
            // HandleException. GetListSource returns null instead.
            SPSite sSite = new SPSite(siteName);
            this._spObjects.Add(sSite);
            {
                SPWeb sWeb = sSite.OpenWeb();
                this._spObjects.Add(sWeb);
                {
                    SPFolder folder = null;
                    var temp = SPSecurity.CatchAccessDeniedException;
                    // Turned off so that an access-denied error raises an exception, caught below,
                    // instead of SharePoint's access-denied redirect. The earlier value is
                    // restored in finally.
                    SPSecurity.CatchAccessDeniedException = false;
                    try
                    {
                        // An empty or malformed libFolder throws in the Guid constructor and comes
                        // back as null, as does a folder that does not exist.
                        folder = sWeb.GetFolder(new Guid(libFolder));
                        // The returned SPFolder belongs to an SPWeb that stays open until the
                        // part unloads.
                        return (folder.Exists) ? folder : null;
                    }
                    catch
                    {
                        return null;
                    }
                    finally
                    {
                        SPSecurity.CatchAccessDeniedException = temp;
                    }
                }
            }
        }

        /// <summary>
        /// Get List Source
        /// </summary>
        /// <returns></returns>
        private SPList GetListSource(string site, string libFolder)
        {
            // The outer try turns a failure to open the site or web into null rather than an
            // exception.
            try
            {
                SPSite sSite = new SPSite(site);
                this._spObjects.Add(sSite);
                {
                    SPWeb sWeb = sSite.OpenWeb();
                    this._spObjects.Add(sWeb);
                    {
                        var temp = SPSecurity.CatchAccessDeniedException;
                        SPList list = null;
                        SPSecurity.CatchAccessDeniedException = false;
                        try
                        {
                            // An unknown GUID throws and is turned into null; the SPList returned
                            // here belongs to an SPWeb kept open until the part unloads.
                            list = sWeb.Lists[new Guid(libFolder)];
                            return list;
                        }
                        catch
                        {
                            return null;
                        }
                        finally
                        {
                            SPSecurity.CatchAccessDeniedException = temp;
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Refresh tree
        /// </summary>
        internal void RefreshTree()
        {
            // Rebuilds the existing tree with the folder and list set by the last BuildTree call;
            // before the tree exists, it does nothing.
            if (this._vtc != null)
            {
                this._vtc.BuildTree();
            }
        }
    }
}
