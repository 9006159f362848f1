/*
 * Records downloads as items in a list on the site collection's root web. The constructor captures
 * the web title, user and library name and obtains the log list, creating it on first use with
 * text, user, integer and date columns. Log adds one item per call and does nothing when the list
 * could not be obtained.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.FileDownloader.Model
{
    public class DownloadLog
    {
        #region Constructors

        /// <summary>
        /// The constructor calls EnsureList right away, so merely building a DownloadLog can create
        /// the log list.
        /// </summary>
        public DownloadLog(SPWeb web, SPUser user, string listName)
        {
            WebTitle = web.Title;
            // Null here whenever EnsureList hit an exception, which makes every later Log call a
            // no-op.
            LogList = EnsureList(web.Site.RootWeb);
            User = user;
            ListName = listName;
        }

        #endregion

        #region Properties

        public SPList LogList { get; private set; }
        public string WebTitle { get; private set; }
        public SPUser User { get; private set; }
        public string ListName { get; private set; }

        #endregion
        
        #region Constants
        public const string LogListName = "Prirador Downloader Log";

        #endregion

        #region Methods

        #region Public methods
        
        /// <summary>
        /// Returns the log list, creating it on first use. The URL name has no spaces
        /// ("PriradorDownloaderLog") while the title keeps them, which is why TryGetList looks up
        /// by title. Any failure returns null.
        /// </summary>
        public SPList EnsureList(SPWeb rootWeb)
        {
            SPList retval = null;
            try
            {
                retval = rootWeb.Lists.TryGetList(LogListName);
                if (retval == null)
                {
                    // The earlier AllowUnsafeUpdates value is saved and restored once list
                    // creation finishes.
                    var allowUnsafe = rootWeb.AllowUnsafeUpdates;
                    rootWeb.AllowUnsafeUpdates = true;
                    var listId = rootWeb.Lists.Add(LogListName.Replace(" ", ""), "", SPListTemplateType.GenericList);
                    retval = rootWeb.Lists[listId];
                    retval.Title = LogListName;
                    CreateField(retval, "Site", SPFieldType.Text);
                    CreateField(retval, "Library", SPFieldType.Text);
                    CreateField(retval, "FileName", SPFieldType.Text);
                    CreateField(retval, "User", SPFieldType.User);
                    CreateField(retval, "FileSize", SPFieldType.Integer);
                    CreateField(retval, "Downloaded", SPFieldType.DateTime);
                    // NoCrawl keeps the log out of search, and the branch below applies it to
                    // lists created earlier without it.
                    retval.NoCrawl = true;
                    retval.Update();
                    rootWeb.AllowUnsafeUpdates = allowUnsafe;
                }
                else if (!retval.NoCrawl)
                {
                    retval.NoCrawl = true;
                    retval.Update();
                }
                return retval;
            }
            catch
            {
                return null;
            }
        }

        public void Log(string fileName, int fileSize)
        {
            if (LogList == null)
            {
                return;
            }

            SPWeb web = LogList.ParentWeb;
            // Unsafe updates are switched on for the write and switched to false afterwards.
            web.AllowUnsafeUpdates = true;

            SPListItem item = LogList.AddItem();

            item["Site"] = WebTitle;
            item["Library"] = ListName;
            // Title and FileName both hold the file name.
            item["Title"] = fileName;
            item["FileName"] = fileName;
            // The user column is set from the user's numeric ID.
            item["User"] = User.ID;
            item["FileSize"] = fileSize;
            // Stores the server's local time, converted to an ISO 8601 string.
            item["Downloaded"] = SPUtility.CreateISO8601DateTimeFromSystemDateTime(System.DateTime.Now);
            item.Update();

            LogList.ParentWeb.AllowUnsafeUpdates = false;
        }
        
        #endregion

        #region Private methods

        /// <summary>
        /// Adds a required column, then re-reads it by name after the list update so it can be
        /// shown on all three forms. DateTime columns are set to show both date and time, and the
        /// column is appended to the default view when that view exists.
        /// </summary>
        private static void CreateField(SPList list, string fieldName, SPFieldType fieldType)
        {
            list.Fields.Add(fieldName, fieldType, true);
            list.Update();

            SPField field = list.Fields[fieldName];
            field.ShowInDisplayForm = true;
            field.ShowInNewForm = true;
            field.ShowInEditForm = true;

            if (fieldType == SPFieldType.DateTime)
            {
                ((SPFieldDateTime)field).DisplayFormat = SPDateTimeFieldFormatType.DateTime;
            }

            field.Update();

            SPView view = list.DefaultView;

            if (view != null) 
            {
                view.ViewFields.Add(field);
                view.Update(); 
            }
        }

        #endregion

        #endregion
    }
}
