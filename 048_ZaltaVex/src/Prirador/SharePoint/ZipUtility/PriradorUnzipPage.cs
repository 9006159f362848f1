/*
 * Extracts zip archives selected in a SharePoint list into that list, as a layouts page driven by
 * query-string values. A first GET checks the license and fills the option checkboxes from stored
 * settings. The Extract postback runs inside a long operation, unpacks each selected archive into
 * the folder named by the Source URL, creating subfolders from entry paths, and stores an
 * UnpackingResult. It then redirects back to this page with ResId, and that second GET shows the
 * stored message once and deletes it. The request-derived properties are recomputed on every
 * access.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Ionic.Zip;
using System.Linq;

namespace Prirador.SharePoint.ZipUtility
{
    [CLSCompliant(false)]
    public class PriradorUnzipPage : BaseLicPage
    {
        protected Panel pnMessage;
        protected Label lbMessage;
        protected Panel pnOptions;
        protected CheckBox cbOverwriteFiles;
        protected CheckBox cbRemoveArchiveAfterExtracting;
        protected CheckBox cbKeepOriginalCMTime;
        protected Literal ltPassword;
        protected TextBox tbPassword;
        protected Panel pnTop;
        protected Panel pnButtons;
        protected Button btnExtract;
        protected Button btnCancel;

        /// <summary>
        /// Reads the listId query value; an absent or empty value gives Guid.Empty, and a value
        /// that is not a GUID makes the Guid constructor throw FormatException.
        /// </summary>
        private Guid ListId
        {
            get
            {
                if (!string.IsNullOrEmpty(Request["listId"]))
                    return new Guid(Request["listId"]);
                else
                    return Guid.Empty;
            }
        }


        /// <summary>
        /// Parses the comma-separated itemId value on every access and drops empty entries, so
        /// "3,,7," gives {3, 7}. A non-numeric entry makes int.Parse throw, and an absent value
        /// gives null.
        /// </summary>
        private int[] ItemIds
        {
            get
            {
                if (!string.IsNullOrEmpty(Request["itemId"]))
                {
                    string[] splitted = Request["itemId"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    int[] ints = new int[splitted.Length];
                    for (int i = 0; i < splitted.Length; i++)
                        ints[i] = int.Parse(splitted[i]);
                    return ints;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Returns the raw Source query value, or null when it is absent or empty; it supplies both
        /// the target folder and the address to return to.
        /// </summary>
        private string Source
        {
            get
            {
                if (!string.IsNullOrEmpty(Request["Source"]))
                    return Request["Source"];
                else
                    return null;
            }
        }

        /// <summary>
        /// Проверяем на модальное, для корректной загрузки страницы в самом диалоге
        /// </summary>
        public bool IsDlg
        {
            get
            {
                // A plain substring test on the raw URL, so IsDlg=1 anywhere in it, even inside
                // another parameter's value, counts as dialog mode.
                return this.Request.RawUrl.Contains("IsDlg=1");
            }
        }

        /// <summary>
        /// Takes the RootFolder value out of the URL-decoded Source, or null when Source is absent
        /// or has no RootFolder. Example:
        /// "/Docs/Forms/AllItems.aspx?RootFolder=%2FDocs%2FSub&amp;View=x" decodes to
        /// "...RootFolder=/Docs/Sub&amp;View=x", is cut to "RootFolder=/Docs/Sub&amp;View=x", then
        /// to "RootFolder=/Docs/Sub" at the first ampersand, and dropping the 11-character prefix
        /// leaves "/Docs/Sub".
        /// </summary>
        private string FolderPath
        {
            get
            {
                string path = null;
                if (Source != null)
                {
                    StringWriter writer = new StringWriter();
                    path = HttpUtility.UrlDecode(Source);
                    if (path.IndexOf("RootFolder=") >= 0)
                    {
                        path = path.Substring(path.IndexOf("RootFolder="));
                        if (path.IndexOf("&") > 0)
                            path = path.Substring(0, path.IndexOf("&"));
                        if (path.Length > 11)
                            path = path.Substring(11);
                    }
                    else
                        path = null;
                }
                return path;
            }
        }

        /// <summary>
        /// Identifier of a stored unpacking result passed back after an extraction; -1 when absent,
        /// and a non-numeric value makes int.Parse throw.
        /// </summary>
        private int ResId
        {
            get
            {
                if (!string.IsNullOrEmpty(Request["ResId"]))
                    return int.Parse(Request["ResId"]);
                else return -1;
            }
        }

        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            // UI version 3 sites get the simple master page; other versions keep the page's own
            // master.
            if (SPContext.Current.Web.UIVersion == 3)
            {
                MasterPageFile = "~/_layouts/simple.master";
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The culture is fixed to English whatever the site or user language. Labels are set
            // before the license check, so the captions are localized even when the panels end up
            // hidden.
            string culture = "1033.English";
            Loc.SetSafeThreadCulture(culture);
            SetLocalization();

            // Without a valid license the option, message and button panels are hidden, and no
            // settings or results are loaded.
            if (!Loc.CheckLicense(this, true))
            {
                pnOptions.Visible = pnMessage.Visible = pnButtons.Visible = false;
                return;
            }
            if (!IsPostBack)
            {
                // Settings are loaded only on a fresh request without ResId. A postback keeps the
                // user's choices, and a result view is not overwritten.
                if (ResId < 0)
                    LoadSettings();
            }
            // Result view after the redirect from btnExtract_Click: the options and Extract are
            // hidden and Cancel becomes a back button. A ResId of 0 matches neither this branch
            // nor the settings load.
            if (ResId > 0 && !IsPostBack)
            {
                pnOptions.Visible = false;
                btnExtract.Visible = false;
                btnCancel.Text = Loc.ResourceString("GoBack");
                // A missing result, such as one already shown and deleted, leaves the message
                // label untouched.
                UnpackingResult result = PriradorRegistration.GetUnpackResult(SPContext.Current.Web.ID, ResId);

                if (result != null)
                {
                    if (result.Success)
                        lbMessage.ForeColor = System.Drawing.Color.Green;
                    else
                        lbMessage.ForeColor = System.Drawing.Color.Red;
                    lbMessage.Visible = true;

                    lbMessage.Text = result.Message;
                    // The result is deleted right after it is displayed, so reloading the page
                    // with the same ResId shows nothing.
                    PriradorRegistration.DeleteResult(SPContext.Current.Web.ID, ResId);
                }
            }
        }

        /// <summary>
        /// Reads the stored options keyed by the current web's ID and by the list ID, or by an
        /// empty string when no listId was passed; UnzipSettings writes with the same keys. It
        /// opens its own SPSite and the root web by ID and disposes both. When nothing is stored,
        /// the checkboxes keep their defaults.
        /// </summary>
        private void LoadSettings()
        {
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb root = site.OpenWeb(SPContext.Current.Site.RootWeb.ID))
                {
                    UnzipOptions opts = PriradorRegistration.GetUnzipOpt(root, SPContext.Current.Web.ID.ToString(), ListId != Guid.Empty ? ListId.ToString() : string.Empty);
                    if (opts != null)
                    {
                        cbKeepOriginalCMTime.Checked = opts.KOCMT;
                        cbOverwriteFiles.Checked = opts.OF;
                        cbRemoveArchiveAfterExtracting.Checked = opts.RA;
                    }
                }
            }
        }


        protected override void OnInit(EventArgs e)
        {
            // Handlers are attached in OnInit so they exist before postback events are raised,
            // which happens after OnLoad.
            btnExtract.Click += new EventHandler(btnExtract_Click);
            btnCancel.Click += new EventHandler(btnCancel_Click);
            // UI version 4 pages get corev4.css from the 1033 layouts folder added to the page
            // head, which needs a server-side head because Header is null otherwise.
            if (SPContext.Current.Web.UIVersion == 4)
            {
                HtmlLink link = new HtmlLink();
                link.Attributes.Add("type", "text/css");
                link.Attributes.Add("rel", "stylesheet");
                link.Attributes.Add("href", SPContext.Current.Web.Url + "/_layouts/1033/styles/corev4.css");
                Header.Controls.Add(link);
            }
            
        }

        /// <summary>
        /// In a dialog it writes a script that commits the popup and ends the response;
        /// Response.End aborts the request, so the return is never reached. Outside a dialog it
        /// redirects only when Source is present, letting SharePoint send the browser to that
        /// Source. With neither, the postback just redisplays the page.
        /// </summary>
        void btnCancel_Click(object sender, EventArgs e)
        {
            if (IsDlg)
            {
                this.Context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup();</script>");
                this.Context.Response.Flush();
                this.Context.Response.End();
                return;
            }
            else if (Source != null)
                SPUtility.Redirect(SPContext.Current.Web.Url, SPRedirectFlags.UseSource, this.Context);
        }


        /// <summary>
        /// Unpacks the selected archives and stores the outcome for the follow-up request. The work
        /// runs inside an SPLongOperation that shows the wait message. After the web is disposed,
        /// lo.End sends the browser to this page with the new ResId and the encoded Source, where
        /// OnLoad shows the result and deletes it.
        /// </summary>
        void btnExtract_Click(object sender, EventArgs e)
        {
            string redirectAfterPost = string.Format("{0}/_layouts/PriradorZipUtility/PriradorUnzipPage.aspx", SPContext.Current.Web.Url);

            UnpackingResult res = null;
            using (SPLongOperation lo = new SPLongOperation(this))
            {
                lo.LeadingHTML = Loc.ResourceString("WaitMessage");
                lo.Begin();

                // A separate SPSite and SPWeb are opened by ID for this run and disposed at the
                // end. AllowUnsafeUpdates permits the file and item writes during this POST, and
                // the finally block turns it off again even when extraction fails.
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        web.AllowUnsafeUpdates = true;
                        res = new UnpackingResult();


                        try
                        {
                            SPList list = web.Lists[ListId];
                            if (list != null)
                            {
                                // Files go into the folder named by FolderPath under the list's
                                // root folder, or into the root folder itself when Source has no
                                // RootFolder.
                                SPFolder folder = FolderPath != null ? list.RootFolder.SubFolders[FolderPath] : list.RootFolder;
                                bool overwrite = cbOverwriteFiles.Checked;
                                // exceptionsList collects the messages shown to the user. error is
                                // set by any failed entry and never reset, so after one failure no
                                // later archive in this request is deleted either.
                                List<string> exceptionsList = new List<string>();
                                bool error = false;
                                for (int n = 0; n < ItemIds.Length; n++)
                                {
                                    SPListItem item = list.GetItemById(ItemIds[n]);
                                    if (item != null && item.File != null)
                                    {
                                        // Only names ending in "zip", compared case-insensitively,
                                        // are opened. This continue moves to the next selected
                                        // item, so a skipped item also bypasses the deletion
                                        // check.
                                        if (!(item.File.Name.EndsWith("zip", StringComparison.InvariantCultureIgnoreCase)))
                                            continue;
                                        using (ZipFile archive = ZipFile.Read(item.File.OpenBinaryStream()))
                                        {


                                            foreach (ZipEntry ze in archive)
                                            {
                                                // The password is set on every entry before
                                                // extraction; a wrong or missing one surfaces as
                                                // BadPasswordException in the per-entry catch.
                                                if (!string.IsNullOrEmpty(tbPassword.Text))
                                                    ze.Password = tbPassword.Text;
                                                using (MemoryStream zipStream = new MemoryStream())
                                                {
                                                    try
                                                    {
                                                        // Each entry is extracted whole into memory and
                                                        // rewound so Files.Add reads it from the start.
                                                        // Directory entries are skipped only after
                                                        // extraction, because folders are created from file
                                                        // paths instead.
                                                        ze.Extract(zipStream);
                                                        zipStream.Position = 0;

                                                        if (ze.IsDirectory)
                                                        {
                                                            continue;
                                                        }


                                                        SPFolder curFolder = folder;
                                                        List<string> breadCrambleFile = null;
                                                        string fileName = null;
                                                        // A path with slashes is split into folder names and
                                                        // a file name. For example, "docs/2020/a.txt" finds
                                                        // or creates "docs" and then "2020" under the target
                                                        // folder and adds "a.txt" there. A name without a
                                                        // slash goes straight into the target folder.
                                                        if (ze.FileName.Contains("/"))
                                                            breadCrambleFile = ze.FileName.Split('/').ToList();
                                                        if (breadCrambleFile != null)
                                                        {
                                                            fileName = breadCrambleFile[breadCrambleFile.Count - 1];
                                                            breadCrambleFile.RemoveAt(breadCrambleFile.Count - 1);
                                                            curFolder = folder;
                                                            foreach (string s in breadCrambleFile)
                                                            {
                                                                curFolder = CheckCreateFolder(curFolder, s);
                                                            }
                                                            // If a folder step returned null, the entry is
                                                            // skipped with no error and no message.
                                                            if (curFolder != null)
                                                            {
                                                                bool checkedOut = false;
                                                                SPFile existingFile = null;
                                                                // The indexer throws when no file of that name
                                                                // exists, so the empty catch turns a missing file
                                                                // into null.
                                                                try
                                                                {
                                                                    existingFile = curFolder.Files[fileName]; //пробуем найти такой же файл
                                                                }
                                                                catch { }
                                                                try
                                                                {
                                                                    // An existing file is checked out first when the
                                                                    // library forces checkout; CheckOutFile throws when
                                                                    // another user holds the file.
                                                                    if (existingFile != null && existingFile.Exists)
                                                                    {
                                                                        checkedOut = CheckOutFile(existingFile);
                                                                    }
                                                                    // With overwrite off, adding over an existing file
                                                                    // fails and is reported through the catches below;
                                                                    // with overwrite on, the new content replaces the
                                                                    // file.
                                                                    SPFile file = curFolder.Files.Add(fileName, zipStream, overwrite);

                                                                    // Archive timestamps are copied to Created and
                                                                    // Modified only when the option is set and the entry
                                                                    // stores them; DateTime.MinValue means none is
                                                                    // stored.
                                                                    if (cbKeepOriginalCMTime.Checked && file.Item != null)
                                                                    {
                                                                        if (ze.CreationTime != DateTime.MinValue)
                                                                            file.Item[SPBuiltInFieldId.Created] = ze.CreationTime;
                                                                        if (ze.LastModified != DateTime.MinValue)
                                                                            file.Item[SPBuiltInFieldId.Modified] = ze.LastModified;
                                                                    }
                                                                    // IsOnTaxonomyField is true when the item's
                                                                    // CheckoutUser field is set. In that case the item
                                                                    // is updated and checked in with an empty comment;
                                                                    // otherwise UpdateOverwriteVersion saves the fields
                                                                    // without adding a version.
                                                                    if (!IsOnTaxonomyField(file.Item))
                                                                    {
                                                                        file.Item.UpdateOverwriteVersion();
                                                                    }
                                                                    else
                                                                    {
                                                                        file.Item.Update();
                                                                        file.Item.File.CheckIn("");
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    // A checkout made by this code is undone before the
                                                                    // exception goes to the per-entry handler, so a
                                                                    // failed entry does not leave the file checked out.
                                                                    if (checkedOut)
                                                                        existingFile.UndoCheckOut();
                                                                    throw ex;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Same steps as the branch above, for an entry at
                                                            // the archive's top level; curFolder is still the
                                                            // target folder here.
                                                            bool checkedOut = false;
                                                            SPFile existingFile = null;
                                                            try
                                                            {
                                                                existingFile = curFolder.Files[ze.FileName]; //пробуем найти такой же файл
                                                            }
                                                            catch { }
                                                            try
                                                            {
                                                                if (existingFile != null && existingFile.Exists)
                                                                {
                                                                    checkedOut = CheckOutFile(existingFile);
                                                                }
                                                                SPFile file = curFolder.Files.Add(ze.FileName, zipStream, overwrite);

                                                                if (cbKeepOriginalCMTime.Checked && file.Item != null)
                                                                {
                                                                    if (ze.CreationTime != DateTime.MinValue)
                                                                        file.Item[SPBuiltInFieldId.Created] = ze.CreationTime;
                                                                    if (ze.LastModified != DateTime.MinValue)
                                                                        file.Item[SPBuiltInFieldId.Modified] = ze.LastModified;
                                                                }
                                                                if (!IsOnTaxonomyField(file.Item))
                                                                {
                                                                    file.Item.UpdateOverwriteVersion();
                                                                }
                                                                else
                                                                {
                                                                    file.Item.Update();
                                                                    file.Item.File.CheckIn("");
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                if (checkedOut)
                                                                    existingFile.UndoCheckOut();
                                                                throw ex;
                                                            }
                                                        }
                                                        // The target folder is saved after every entry,
                                                        // including entries that went into subfolders.
                                                        folder.Update();

                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // A failed entry does not stop the archive. A
                                                        // SharePoint error adds its message, a bad password
                                                        // adds the localized PasswordException text, and
                                                        // anything else is only logged. Every kind marks the
                                                        // run as partial.
                                                        if (ex is SPException)
                                                            exceptionsList.Add(ex.Message);
                                                        else if (ex is BadPasswordException)
                                                            exceptionsList.Add(Loc.ResourceString("PasswordException"));
                                                        else
                                                            Logger.DebugMessage(ex.ToString());
                                                        error = true;
                                                    }
                                                    finally
                                                    {
                                                        if (zipStream != null)
                                                            zipStream.Dispose();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // The archive item is deleted only when the option is set and
                                    // no entry in this request has failed so far.
                                    if (cbRemoveArchiveAfterExtracting.Checked && !error)
                                    {
                                        list.Items.DeleteItemById(ItemIds[n]);
                                        list.Update();
                                    }
                                }
                                // After the loop the page switches to the result view. Both
                                // outcomes show in green and are stored with Success true; they
                                // differ only in the SuccessUnpacking or PartialUnpacking text.
                                pnOptions.Visible = false;
                                btnCancel.Text = Loc.ResourceString("GoBack");
                                btnExtract.Visible = false;
                                lbMessage.Visible = true;
                                lbMessage.ForeColor = System.Drawing.Color.Green;
                                if (!error)
                                {
                                    // Handled messages are joined with <br/> after the
                                    // HandledExceptions text, so messages A and B give that text
                                    // followed by "A<br/>B". With no messages the argument is
                                    // empty, which is also what a partial run with only logged
                                    // errors shows.
                                    lbMessage.Text = string.Format(Loc.ResourceString("SuccessUnpacking"), exceptionsList.Count > 0 ? Loc.ResourceString("HandledExceptions") + string.Join("<br/>", exceptionsList.ToArray()) : "");
                                    res.Message = string.Format(Loc.ResourceString("SuccessUnpacking"), exceptionsList.Count > 0 ? Loc.ResourceString("HandledExceptions") + string.Join("<br/>", exceptionsList.ToArray()) : "");
                                    res.Success = true;
                                    res.RetUrl = Source;
                                }
                                else
                                {
                                    lbMessage.Text = string.Format(Loc.ResourceString("PartialUnpacking"), exceptionsList.Count > 0 ? Loc.ResourceString("HandledExceptions") + string.Join("<br/>", exceptionsList.ToArray()) : "");
                                    res.Message = string.Format(Loc.ResourceString("PartialUnpacking"), exceptionsList.Count > 0 ? Loc.ResourceString("HandledExceptions") + string.Join("<br/>", exceptionsList.ToArray()) : "");
                                    res.Success = true;
                                    res.RetUrl = Source;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors outside the per-entry handler end the whole run. Examples are
                            // a failed list or item lookup, an unreadable archive or a failed
                            // deletion. The message turns red, the result is stored with Success
                            // false, and the error is logged.
                            lbMessage.Visible = true;
                            lbMessage.ForeColor = System.Drawing.Color.Red;

                            lbMessage.Text = string.Format(Loc.ResourceString("GoBack"), ex.Message, ex.ToString());
                            res.Message = string.Format(Loc.ResourceString("GoBack"), ex.Message, ex.ToString());
                            res.Success = false;
                            res.RetUrl = Source;
                            btnExtract.Visible = false;
                            Logger.DebugMessage(ex.ToString());
                            pnOptions.Visible = false;
                            btnCancel.Text = Loc.ResourceString("GoBack");
                        }
                        finally
                        {
                            web.AllowUnsafeUpdates = false;
                        }
                        // res is assigned before the try, so a result is always stored and the
                        // redirect always carries a ResId.
                        if (res != null)
                        {
                            int resId = PriradorRegistration.SetUnpackResult(SPContext.Current.Web.ID, res);
                            // Source is URL-encoded so its own query string stays inside the
                            // single Source parameter.
                            redirectAfterPost = string.Format("{0}/_layouts/PriradorZipUtility/PriradorUnzipPage.aspx?ResId={1}&Source={2}", SPContext.Current.Web.Url, resId.ToString(), HttpUtility.UrlEncode(Source));
                        }
                    }
                }

                // lo.End performs the redirect, and any exception it raises is only logged.
                try
                {
                    lo.End(redirectAfterPost);
                }
                catch (Exception ex)
                {
                    Logger.DebugMessage(ex.ToString());
                }
            }
        }


        /// <summary>
        /// Returns true only when this call checked the file out; the caller uses that to undo the
        /// checkout on failure. A file that is not checked out gets checked out only when the
        /// library forces checkout. A file held by the current user gives false. A file held by
        /// another user raises SPException, which the extraction loop reports as a handled message.
        /// </summary>
        private static bool CheckOutFile(SPFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }
            bool CheckedOutFile = false;

            SPList Doclist = file.ParentFolder.ParentWeb.Lists[file.ParentFolder.ParentListId];
            if (file.CheckedOutByUser == null)
            {
                if (Doclist.ForceCheckout)
                {
                    file.CheckOut();
                    CheckedOutFile = true;
                }
            }
            else if (file.CheckedOutByUser.ID != Doclist.ParentWeb.CurrentUser.ID)
            {
                throw new SPException("File Already Checked Out By Other User");
            }
            return CheckedOutFile;
        }

        /// <summary>
        /// True when the item belongs to a document library and its CheckoutUser field holds a
        /// non-empty value.
        /// </summary>
        private static bool IsOnTaxonomyField(SPItem item)
        {
            return !string.IsNullOrEmpty(GetTaxonomyTypeName(item));
        }

        /// <summary>
        /// Returns the CheckoutUser field value for items in a document library, and null for any
        /// other item, including ones that are not SPListItem.
        /// </summary>
        private static string GetTaxonomyTypeName(SPItem item)
        {
            SPListItem listitem = item as SPListItem;
            if (listitem != null)
            {
                SPListItem itm = (SPListItem)item;
                if (itm.ParentList.BaseType == SPBaseType.DocumentLibrary)
                    return (string)itm["CheckoutUser"];
            }
            return null;
        }

        /// <summary>
        /// Returns the named subfolder, creating it when the indexer throws because it is absent,
        /// and saves the parent after the add. A null parent gives null, which then passes through
        /// the remaining path steps. A failed add is rethrown to the per-entry handler.
        /// </summary>
        private SPFolder CheckCreateFolder(SPFolder parentFolder, string folderName)
        {
            SPFolder resultFolder = null;
            if (parentFolder != null)
            {
                if (parentFolder.SubFolders != null)
                {
                    try
                    {
                        resultFolder = parentFolder.SubFolders[folderName];

                    }
                    catch
                    {
                        try
                        {
                            resultFolder = parentFolder.SubFolders.Add(folderName);
                            parentFolder.Update();
                        }
                        catch
                        {
                            resultFolder = null;
                            throw;
                        }
                    }
                }
            }
            return resultFolder;
        }
        protected override void OnPreRender(EventArgs e)
        {

            base.OnPreRender(e);
        }

        /// <summary>
        /// Sets the option and button captions from resource keys on every load; the result views
        /// later replace the Cancel caption with GoBack.
        /// </summary>
        private void SetLocalization()
        {
            cbOverwriteFiles.Text = Loc.ResourceString("OverwriteFiles");
            cbRemoveArchiveAfterExtracting.Text = Loc.ResourceString("DeleteArchive");
            cbKeepOriginalCMTime.Text = Loc.ResourceString("KeepOriginalCreatedTime");
            btnExtract.Text = Loc.ResourceString("Exctract");
            btnCancel.Text = Loc.ResourceString("Cancel");
            ltPassword.Text = Loc.ResourceString("Password");
        }
    }
}
