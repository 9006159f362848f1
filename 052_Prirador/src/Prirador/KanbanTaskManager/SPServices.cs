/*
 * Wraps a SharePoint site collection and one of its webs to answer the Kanban board's lookup
 * queries: web trees, webs, lists, views, content types, typed field descriptions and users. The
 * constructor only stores the site, the current web, a shared log builder and the board
 * configuration. GetFields appends progress markers to that builder, stores the fetched list in
 * List, and reads boardConfig when filtering fields. Methods that take a web URL open that web
 * with Site.OpenWeb inside a using block, while the others read the stored Web. Field metadata
 * always passes through GetFieldsData, which turns each SPField into a typed FieldData subclass
 * for the client.
 */
using System;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Taxonomy;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Configuration.v3;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Utilities;
using System.Text;
using System.Security.Cryptography;

namespace Prirador.KanbanTaskManager
{
    public class SPServices
    {
        /// <summary>
        /// Type tag written into TaxonomyData in place of the field's real type, so a client can
        /// tell taxonomy fields apart from other fields that SharePoint reports as
        /// SPFieldType.Invalid.
        /// </summary>
        private const SPFieldType TaxonomyFieldTypeId = (SPFieldType)9999;

        public SPSite Site { get; private set; }

        public SPWeb Web { get; private set; }

        public SPList List { get; private set; }

        /// <summary>
        /// Builder owned by the caller; GetFields appends a marker after each step, so it must be
        /// non-null before GetFields runs.
        /// </summary>
        public StringBuilder LogCommandSteps { get; private set; }

        /// <summary>
        /// Read by GetFields, which keeps the field named by Parentlookup even when it is sealed
        /// and hidden from the edit form.
        /// </summary>
        public BoardConfig boardConfig { get; private set; }

        /// <summary>
        /// Nothing is opened or checked here, and the class never disposes Site or Web, so the
        /// caller keeps ownership of both.
        /// </summary>
        public SPServices(SPSite site, SPWeb web, StringBuilder logCommandSteps, BoardConfig config)
        {
            Site = site;
            Web = web;
            LogCommandSteps = logCommandSteps;
            this.boardConfig = config;
        }

        public WebTreeData GetRootWebTree()
        {
            // The tree always starts at the site's root web; a node is marked Selected when its
            // server-relative URL equals the current web's.
            return WebToWebTreeData(Site.RootWeb, Web.ServerRelativeUrl);
        }

        public WebData GetWebData()
        {
            return WebToWebData(Web);
        }

        public List<WebData> GetWebs()
        {
            var webDatas = new List<WebData>();
            // AllWebs hands out webs that must be disposed, so each one is disposed in finally
            // even when mapping throws, and that web is then silently dropped. OrderByDescending
            // on IsRootWeb puts the root web (true) first, and the rest follow by title.
            foreach (var subWeb in Site.AllWebs.Cast<SPWeb>().ToList().OrderByDescending(w => w.IsRootWeb).ThenBy(w => w.Title))
            {
                try {
                    webDatas.Add(WebToWebData(subWeb));
                } catch { } finally { subWeb.Dispose(); }
            }
            return webDatas;
        }

        private WebData WebToWebData(SPWeb web)
        {
            return new WebData() { Name = web.Title, Description = web.Description, Url = web.ServerRelativeUrl };
        }

        public List<ListData> GetLists()
        {
            var listDatas = new List<ListData>();
            // Drops hidden lists, site assets, application lists and catalog libraries. The cast
            // to SPDocumentLibrary only runs when BaseType is DocumentLibrary, because ||
            // short-circuits.
            foreach (var l in Web.Lists.Cast<SPList>().ToList().Where(li => !li.Hidden && !li.IsSiteAssetsLibrary && !li.IsApplicationList && (li.BaseType != SPBaseType.DocumentLibrary || !((SPDocumentLibrary)li).IsCatalog)).OrderBy(li => li.Title))
            {try {
                    // A list qualifies only if it has a visible field whose runtime class is
                    // exactly SPFieldChoice, plus a visible SPFieldUser field whose internal name
                    // is not in exFields. A multi-choice field does not count, because its class
                    // name differs. Any exception while inspecting a list skips just that list.
                    if (l.Fields.Cast<SPField>().Any(a => !a.Hidden && a.GetType().Name == "SPFieldChoice"))
                        if (l.Fields.Cast<SPField>().Any(a => !a.Hidden && a.GetType().Name == "SPFieldUser" && !exFields.Contains(a.InternalName)))
                            listDatas.Add(GetListData(l));
                } catch {}
            }
            return listDatas;
        }


        public ListData GetListData(Guid listId)
        {
            return GetListData(Web.Lists[listId]);
        }

        /// <summary>
        /// Collects the users actually stored in a user field across every source list in the
        /// configuration, so only people already used on items are returned.
        /// </summary>
        public List<UserData> GetListMembers(BoardConfig config, string userFieldName)
        {
            var users = new List<UserData>();
            foreach (SourceListData sourceListData in config.Source.Lists)
            {
                using (var web = Site.OpenWeb(sourceListData.URL))
                {
                    var list = web.Lists.GetList(new Guid(sourceListData.ListID), false);
                    var config_userField = FieldHelper.GetField(list.Fields, config.UserField);
                    // An explicit userFieldName is used as given and skips the type check below.
                    // Without it, config.UserField is resolved per list, and a list whose resolved
                    // field is not a User field is skipped.
                    var fieldInternalName = string.IsNullOrWhiteSpace(userFieldName) ? config_userField.InternalName : userFieldName;

                    if (string.IsNullOrWhiteSpace(userFieldName) && config_userField.Type != SPFieldType.User)
                        continue;

                    var query = new SPQuery();
                    // At most 5000 items are read per source list. The CAML query asks only for
                    // items where the field is not null and loads only that field.
                    query.RowLimit = 5000;
                    query.Query = CAML.Where(CAML.IsNotNull(CAML.FieldRef(fieldInternalName)));
                    query.ViewFields = CAML.FieldRef(fieldInternalName);

                    // Worked out per web, because the default avatar URL is built from that web's
                    // own path.
                    string imageFormat = GetImageFormat(config, web);
                    foreach (SPListItem item in list.GetItems(query))
                    {
                        foreach (SPUser user in ListItemExtensions.GetUserFieldUsers(item, fieldInternalName))
                            if (!users.Any(u => u.fullLogin == user.LoginName && u.id == user.ID))
                                users.Add(new UserData(user, imageFormat, web));
                    }
                }
            }
            return users;
        }

        public List<UserData> FindUsers(BoardConfig config, string str)
        {
            var users = new List<UserData>();
            // A null search becomes an empty string, which every login, name and email contains,
            // so all visible site users match until the cap below applies.
            str = (str ?? "").ToLower();
            foreach (SourceListData sourceListData in config.Source.Lists)
            {
                using (var web = Site.OpenWeb(sourceListData.URL))
                {
                    string imageFormat = GetImageFormat(config, web);
                    foreach (SPUser user in web.SiteUsers.Cast<SPUser>()
                        .Where(u => !u.IsDomainGroup && !u.IsApplicationPrincipal && !u.IsHiddenInUI)
                        .OrderBy(u => u.Name).ThenBy(u => u.Email).ThenBy(u => u.LoginName))
                    {
                        // Only the text after the last '|' is searched, so the claims prefix is
                        // ignored; for example "a|b|c" is compared as "c".
                        var login = user.LoginName.ToLower().Split('|').Last();
                        var name = user.Name.ToLower();
                        var email = string.IsNullOrEmpty(user.Email) ? "" : user.Email.ToLower();
                        if (login.Contains(str) || name.Contains(str) || email.Contains(str))
                        {
                            // Compares the stored entry's login, lowercased, with the trimmed
                            // login, together with the user ID, so the same user found in two
                            // source webs is added once.
                            if (!users.Any(u => u.login.ToLower() == login && u.id == user.ID))
                                 users.Add(new UserData(user, imageFormat, web));
                            // For queries of two characters or fewer, scanning of the current web
                            // stops once 26 matches are collected; for example "a" with 40 matches
                            // stops at 26. break leaves only the inner loop, so later source webs
                            // can still add users.
                            if (users.Count() > 25 && str.Length <= 2)
                                break;
                        }
                    }
                }
            }
            return users;
        }

        public List<UserData> GetUsers(BoardConfig config)
        {
            var users = new List<UserData>();
            foreach (SourceListData sourceListData in config.Source.Lists)
            {
                using (var web = Site.OpenWeb(sourceListData.URL))
                {
                    string imageFormat = GetImageFormat(config, web);
                    foreach (SPUser user in web.SiteUsers.Cast<SPUser>()
                        .Where(u => !u.IsDomainGroup && !u.IsApplicationPrincipal && !u.IsHiddenInUI))
                    {
                        // Only users whose login is a claims-encoded string are returned; users
                        // with plain logins are skipped.
                        if (SPClaimProviderManager.IsEncodedClaim(user.LoginName))
                        {
                            try
                            {
                                // The user is added only if converting to a claim and then to an
                                // identifier does not throw; otherwise the catch below tries to
                                // decode the login instead.
                                var claim = SPClaimProviderManager.Local.ConvertSPUserToClaim(user);
                                string login = SPClaimProviderManager.Local.ConvertClaimToIdentifier(claim.ToEncodedString());
                                var name = user.Name.ToLower();
                                var email = string.IsNullOrEmpty(user.Email) ? "" : user.Email.ToLower();
                                if (!users.Any(u => u.fullLogin == user.LoginName && u.id == user.ID))
                                    users.Add(new UserData(user, imageFormat, web));
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    string login = SPClaimProviderManager.Local.DecodeClaim(user.LoginName).Value;
                                    var email = string.IsNullOrEmpty(user.Email) ? "" : user.Email.ToLower();
                                    if (!users.Any(u => u.fullLogin == user.LoginName && u.id == user.ID))
                                        users.Add(new UserData(user, imageFormat, web));
                                }
                                catch (Exception ex2)
                                {
                                    // If decoding also fails, the user is still listed by login
                                    // and ID, and the name carries both exception messages,
                                    // numbered 1. and 2.
                                    users.Add(new UserData()
                                    {
                                        fullLogin = user.LoginName,
                                        id = user.ID,
                                        name = "1. " + ex.Message + " 2. " + ex2.Message,
                                    });
                                }
                            }
                        }
                    }
                   
                }
            }
            return users;
        }

        public UserData GetUser(BoardConfig config, int userId)
        {
            // Resolves the ID against the stored Web's site users, not against any source list's
            // web.
            return new UserData(Web.SiteUsers.GetByID(userId), GetImageFormat(config, Web), Web);
        }

        public UserData GetUser(BoardConfig config, string userLogin)
        {
            return null;
        }

        public static string GetImageFormat(BoardConfig config, SPWeb web)
        {
            // A non-empty AvatarUrlFormat from the configuration wins. Otherwise the handler URL
            // under the web's _layouts path is used, with {0} for the user ID and {1} for the
            // login. TrimEnd keeps a root web's "/" from doubling the slash: "/" gives
            // "/_layouts/…", and "/sites/a/" gives "/sites/a/_layouts/…".
            return !string.IsNullOrEmpty(config.AvatarUrlFormat) ? config.AvatarUrlFormat :
                web.ServerRelativeUrl.TrimEnd('/') + "/_layouts/15/Prirador.KanbanTaskManager/api/Images.ashx?UserID={0}&UserLogin={1}";
        }

        public List<ViewData> GetListViews(string webUrl, Guid listId)
        {
            var views = new List<ViewData>();
            using (var web = Site.OpenWeb(webUrl))
            {
                var list = web.Lists.GetList(listId, false);
                // HTML views are preferred; the other view types are offered only when the list
                // has no HTML view at all.
                views.AddRange(list.Views.Cast<SPView>().Where(v => v.Type == "HTML").Select(v => new ViewData() { name = v.Title, id = v.ID.ToString() }));
                if (views.Count == 0)
                    views.AddRange(list.Views.Cast<SPView>().Where(v => v.Type != "HTML").Select(v => new ViewData() { name = v.Title, id = v.ID.ToString() }));
            }
            return views;
        }

        public List<DSContentType> GetContentTypes()
        {
            var ctypes = new List<DSContentType>();

            // Candidate content types are the web's visible available ones, excluding exactly the
            // Folder content type ID.
            var webContentTypes = Web.AvailableContentTypes.Cast<SPContentType>().Where(a => !a.Hidden && a.Id != SPBuiltInContentTypeId.Folder).ToList();

            foreach (var l in Web.Lists.Cast<SPList>().ToList().Where(a => !a.Hidden && !a.IsSiteAssetsLibrary && !a.IsApplicationList && (a.BaseType != SPBaseType.DocumentLibrary || !((SPDocumentLibrary)a).IsCatalog)))
            {var webCtypes = webContentTypes.Where(a => l.ContentTypes.Cast<SPContentType>().Any(b => b.Parent.Id == a.Id));
                try
                {
                    // Same choice-plus-user test as GetLists, but here hidden fields and exFields
                    // are not excluded.
                    if (l.Fields.Cast<SPField>().Any(a => a.GetType().Name == "SPFieldChoice"))
                    {
                        if (l.Fields.Cast<SPField>().Any(a => a.GetType().Name == "SPFieldUser"))
                        {
                            foreach (var ctype in webCtypes)
                            {
                                // Content types shared by several lists are listed once, matched
                                // by ID string.
                                if (!ctypes.Any(a => a.Id == ctype.Id.ToString()))
                                {
                                    ctypes.Add(new DSContentType() { Name = ctype.Name, Id = ctype.Id.ToString() });
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {ctypes.Add(new DSContentType() { Name = l.Title + ": " + ex.Message, Id = Guid.Empty.ToString() });}
            }
            return ctypes;
        }

        private static string GetFieldsHash(SPContentType contentType)
        {
            // Joins the GUIDs of the visible fields, sorted by GUID, so the key depends only on
            // which fields are visible and not on their order. It is prefixed with the parent ID
            // and "_", so two list content types with the same parent and the same visible fields
            // get the same key. GUID text is hex and dashes, so ASCII encoding loses nothing.
            string concat = string.Join("", contentType.Fields.Cast<SPField>().Where(a=> !a.Hidden).OrderBy(a=>a.Id).Select(a => a.Id.ToString()).ToArray());
            return contentType.Parent.Id.ToString() + "_" + GetHash(concat);
        }
        private static string GetHash(string input)
        {
            var data = Encoding.ASCII.GetBytes(input);
            // The MD5 digest is 16 bytes, which Base64 turns into a 24-character string.
            data = MD5.Create().ComputeHash(data);
            return Convert.ToBase64String(data);
        }

        public List<DSContentType> GetListContentTypes(string webUrl, Guid listId)
        {
            var ctypes = new List<DSContentType>();
            
            using (var web = Site.OpenWeb(webUrl))
            {
                var list = web.Lists.GetList(listId, false);
                // Unlike GetContentTypes, this returns the list's own content type IDs, not the
                // web-level parents.
                ctypes.AddRange(list.ContentTypes.Cast<SPContentType>().Where(a => !a.Hidden).Select(ct => new DSContentType() { Name = ct.Name, Id = ct.Id.ToString() }));
            }
            return ctypes;
        }
        /// <summary>
        /// Internal names that GetLists ignores when looking for a visible user field.
        /// </summary>
        public static string[] exFields = new string[] { "LinkTitle", "LinkTitleNoMenu", "Edit", "AppAuthor", "AppEditor", "DocIcon", "LinkFilenameNoMenu", "LinkFilename", "_UIVersionString", "ContentType" };
        public List<FieldData> GetFields(SPWeb web, Guid listId, string contentTypeId)
        {
            var results = new List<FieldData>();

            LogCommandSteps.Append("GetFields: web opened;");

            // Stores the list in the List property as a side effect, so List holds the last list
            // that GetFields fetched.
            List = web.Lists.GetList(listId, false);
            LogCommandSteps.Append("GetFields: list are got;");

            SPContentType ct = null;
            List<SPField> fields = null;
            if (!string.IsNullOrEmpty(contentTypeId))
            {
                LogCommandSteps.Append("GetFields: use contentTypeId;");

                if (List != null && List.ContentTypes != null)
                {
                    var listfields = List.Fields.Cast<SPField>().ToList();
                    // Takes the first content type whose own ID or parent ID equals contentTypeId,
                    // so a caller may pass either a list content type ID or the web content type
                    // it derives from.
                    ct = List.ContentTypes.Cast<SPContentType>().FirstOrDefault(a => (a != null && (a.Id.ToString() == contentTypeId || (a.Parent != null && a.Parent.Id.ToString() == contentTypeId))));
                    if (ct != null)
                    {
                        // The content type's fields come first, followed by any list fields whose
                        // internal name they do not already contain; if no content type matches,
                        // the list's fields are used alone.
                        fields = ct.Fields.Cast<SPField>().ToList();
                        var yy = listfields.Where(a => !fields.Any(b => b.InternalName == a.InternalName));
                        fields.AddRange(yy);
                    }
                    else fields = listfields;
                }
            }
            else
            {
                LogCommandSteps.Append("GetFields: not use contentTypeId;");
                if (List != null) fields = List.Fields.Cast<SPField>().ToList();
            }
            LogCommandSteps.Append("GetFields: GetFieldsData;");
            if (fields != null)
            {
                // Keeps fields that are unsealed, or shown in the edit form, or named by the
                // board's parent lookup; boardConfig must be non-null when fields were found.
                results.AddRange(GetFieldsData(fields.Where(a => !a.Sealed || a.CanBeDisplayedInEditForm || a.InternalName == boardConfig.Parentlookup).ToList()));

            }
            return results;
        }

        public List<FieldData> GetFields(string webUrl, Guid listId, string contentTypeId)
        {
            var results = new List<FieldData>();
            using (var web = Site.OpenWeb(webUrl))
            {
                return GetFields(web, listId, contentTypeId);
            }
        }

        public List<FieldData> GetContentTypeFields(string webUrl, Guid listId, SPContentTypeId parentId)
        {
            var results = new List<FieldData>();
            using (var web = Site.OpenWeb(webUrl))
            {
                var list = web.Lists.GetList(listId, false);
                // Matches only on the parent ID and uses only the content type's own fields: no
                // list fields are merged in and no sealed filter is applied, unlike GetFields.
                var ct = list.ContentTypes.Cast<SPContentType>().FirstOrDefault(a => a.Parent.Id == parentId);
                if (ct != null)
                {
                    results.AddRange(GetFieldsData(ct.Fields.Cast<SPField>().ToList()));
                }
            }
            return results;
        }
        public List<FieldData> GetFieldsData(List<SPField> fields)
        {
            var results = new List<FieldData>();
            // Fields in Constants.RequiredFields are always kept; all others are kept unless they
            // are in Constants.ExcludedFields.
            foreach (SPField field in fields.Where(a => Constants.RequiredFields.Contains(a.InternalName) || !Constants.ExcludedFields.Contains(a.InternalName)))
            {
                // An exception while mapping one field drops only that field; the rest of the
                // result is still returned.
                try
                {

                    FieldData data = null;

                    switch (field.Type)
                    {
                        case SPFieldType.Lookup:
                            SPFieldLookup lookupField = (SPFieldLookup)field;
                            // Dependent lookups are skipped; continue inside the try moves
                            // straight to the next field, so nothing is added for them.
                            if (lookupField.IsDependentLookup)
                                continue;
                            data = new LookupFieldData() { type = field.Type, isMulti = lookupField.AllowMultipleValues, lookups = null, listId = field.ParentList.ID.ToString(), webUrl = field.ParentList.ParentWeb.ServerRelativeUrl, 
                                isSelf = FieldHelper.IsDocSetField(lookupField), lookupList = lookupField.LookupList, titleField = lookupField.LookupField };
                            break;
                        case SPFieldType.Choice:
                        case SPFieldType.MultiChoice:
                            // The runtime type must be exactly SPFieldMultiChoice to be treated as
                            // multi. Anything else is read through SPFieldChoice, and blank or
                            // whitespace choices are removed from the single ChoicesData entry for
                            // this field's list.
                            bool isMultyChoice = field.GetType().Equals(typeof(SPFieldMultiChoice));
                            data = new ChoiceFieldData() { type = field.Type, fillIn = isMultyChoice ? (field as SPFieldMultiChoice).FillInChoice : (field as SPFieldChoice).FillInChoice, isMulti = isMultyChoice, 
                                listChoices = new List<ChoicesData>() { new ChoicesData() { ListID = field.ParentList.ID.ToString(), Values = (isMultyChoice ? (field as SPFieldMultiChoice).Choices : (field as SPFieldChoice).Choices).Cast<string>().Where(a => !string.IsNullOrWhiteSpace(a)).ToList() } } };

                            break;
                        case SPFieldType.DateTime:
                            data = new DateTimeFieldData() { type = field.Type, dateOnly = ((SPFieldDateTime)field).DisplayFormat == SPDateTimeFieldFormatType.DateOnly };
                            break;
                        case SPFieldType.Note:
                            data = new MultiLineFieldData() { type = field.Type, isRich = ((SPFieldMultiLineText)field).RichText, appendOnly = ((SPFieldMultiLineText)field).AppendOnly };
                            break;
                        case SPFieldType.Number:
                        case SPFieldType.Counter:
                        case SPFieldType.Integer:
                            // Only a field whose runtime type is exactly SPFieldNumber can report
                            // a percentage; Counter, Integer and other number classes get false.
                            data = new NumberFieldData() { type = field.Type, isPercentage = field.GetType().Equals(typeof(SPFieldNumber)) ? ((SPFieldNumber)field).ShowAsPercentage : false };
                            break;
                        case SPFieldType.User:
                            SPFieldUser userField = (SPFieldUser)field;
                            data = new UserFieldData() { type = field.Type, isMulti = userField.AllowMultipleValues, mode = userField.SelectionMode, group = userField.SelectionGroup };
                            break;
                        case SPFieldType.Currency:
                            data = new CurrencyFieldData { type = field.Type, currencyLocaleId = ((SPFieldCurrency)field).CurrencyLocaleId };
                            break;
                        // Custom field types arrive here as Invalid. Business Data fields are sent
                        // to the client as single-value lookups, taxonomy fields get the taxonomy
                        // tag constant, and anything else becomes a plain FieldData.
                        case SPFieldType.Invalid:
                            if (field.TypeAsString == "BusinessData")
                            {
                                SPBusinessDataField businessDataField = (SPBusinessDataField)field;
                                data = new BusinessData()
                                {
                                    type = SPFieldType.Lookup,
                                    isMulti = false,
                                    lookups = null,
                                    nameSpace = businessDataField.EntityNamespace,
                                    systemName = businessDataField.SystemInstanceName
                                };
                            }
                            else if (FieldHelper.IsTaxonomyField(field))
                            {
                                TaxonomyField tf = field as TaxonomyField;
                                data = new TaxonomyData()
                                {
                                    type = TaxonomyFieldTypeId,
                                    isMulti = tf.AllowMultipleValues,
                                    lookups = null,
                                    fillIn = tf.Open,
                                    termSetId = tf.TermSetId.ToString(),
                                    sspId = tf.SspId.ToString(),
                                    anchorId = tf.AnchorId.ToString(),
                                    listId = field.ParentList.ID.ToString(),
                                    webUrl = field.ParentList.ParentWeb.ServerRelativeUrl
                                };
                            }
                            else
                            {
                                data = new FieldData() { type = field.Type };
                            }
                            break;
                        case SPFieldType.Text:
                            data = new TextFieldData() { type = field.Type };
                            break;
                        case SPFieldType.Boolean:
                            data = new BoolFieldData() { type = field.Type};
                            break;
                        default:
                            data = new FieldData() { type = field.Type};
                            break;
                    }

                    // Properties that every field type shares are filled in after the switch, once
                    // the typed object exists.
                    data.internalName = field.InternalName;
                    data.name = field.Title;
                    data.description = field.Description;
                    data.isReadOnly = field.ReadOnlyField;
                    data.isRequired = field.Required;
                    data.id = field.Id.ToString();
                    data.defaultValue = field.DefaultValue;
                    results.Add(data);
                }
                catch (Exception) { }
            }
            return results;
        }

        public List<LookupValue> FindTaxonomy(Guid listId, string fieldName, string q)
        {
            var results = new List<LookupValue>();
            // An empty query returns an empty list without touching SharePoint, and the search
            // text is lowercased before it is passed on.
            if (string.IsNullOrEmpty(q)) return results;
            q = q.ToLower();
            var field = Web.Lists.GetList(listId, false).Fields.GetFieldByInternalName(fieldName);
            // A field that is not a taxonomy field gives an empty result rather than an error.
            if (!FieldHelper.IsTaxonomyField(field)) return results;

            return TaxonomyUtils.Find((TaxonomyField)field, q);
        }

        public static ListData GetListData(SPList list)
        {
            // Maps the list template to an icon key: "dl", "survey", "task" for the four task
            // templates, and "gen" for everything else.
            SPListTemplateType listType = list.BaseTemplate;
            string image = string.Empty;
            switch (listType)
            {
                case SPListTemplateType.DocumentLibrary:
                    image = "dl";
                    break;

                case SPListTemplateType.Survey:
                    image = "survey";
                    break;

                case SPListTemplateType.Tasks:
                case SPListTemplateType.GanttTasks:
                case SPListTemplateType.TasksWithTimelineAndHierarchy:
                case SPListTemplateType.AdminTasks:
                    image = "task";
                    break;

                default:
                    image = "gen";
                    break;
            }
            return new ListData(list) { Image = image };
        }

        public static List<string> GetListContentTypeIds(SPList list)
        {
            // Skips content types derived from Folder and returns GetFieldsHash keys, so the IDs
            // reflect the parent type and the visible field set rather than the list's content
            // type IDs.
            return list.ContentTypes.Cast<SPContentType>().Where(a => a.Parent.Id != SPBuiltInContentTypeId.Folder).Select(a => GetFieldsHash(a)).ToList();
        }
        private WebTreeData WebToWebTreeData(SPWeb web, string currentWebUrl)
        {
            try
            {
                var data = new WebTreeData()
                {
                    Name = web.Title,
                    Url = web.ServerRelativeUrl,
                    Selected = currentWebUrl == web.ServerRelativeUrl
                };
                // Builds the tree recursively. Each child web is disposed in finally right after
                // its own subtree is built, and ToList forces that to happen here, before the
                // method returns.
                data.SubWebs = web.Webs.Count > 0 ? web.Webs.Cast<SPWeb>().Select(w => { try { return WebToWebTreeData(w, currentWebUrl); } finally { w.Dispose(); } }).ToList() : new List<WebTreeData>();
                // Only the direct children's Selected flags are checked, so a node expands only
                // when the current web is one of its immediate sub webs.
                data.Collapsed = !(data.SubWebs.Any(a => a.Selected));
                return data;
            }catch (Exception ex)
            {
                // A failure at any level is turned into a leaf node that carries the exception
                // message as Name and the stack trace as Url. Each child runs its own call, so
                // sibling webs are still returned.
                return new WebTreeData()
                {
                    Name = ex.Message,
                    Url = ex.StackTrace,
                    SubWebs = new List<WebTreeData>()
                };
            }
        }
    }
}
