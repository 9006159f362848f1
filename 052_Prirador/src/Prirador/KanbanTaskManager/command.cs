/*
 * Answers one HTTP request against SharePoint. It opens a web with elevated privileges, checks
 * that the calling user can view list items there, and then runs the query chosen by the request's
 * action type. The outcome is serialized into a local string that the elevated delegate captures,
 * and that string is written back after the delegate returns. If access is denied, no case matches
 * or a branch leaves it unset, an empty string is written. Request values come through GetValue
 * and the parameters collection, and every step appends to logText, which is also handed to
 * SPServices. The GetOrder branch finds the nearest Order value below or above a given one across
 * several lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;
using Microsoft.SharePoint;
using System.Web;
using Prirador.KanbanTaskManager.User_Controls;

namespace Prirador.KanbanTaskManager
{
    /// <summary>
    /// Derives from h.command. HandleRequest is the override that starts the work, and all of that
    /// work happens in GetNewOrder.
    /// </summary>
    class command : h.command
    {
        /// <summary>
        /// CAML view, recursive through folders, that selects items whose Order is strictly less
        /// than {0}. It sorts descending and caps the result at one row, so the single row returned
        /// is the closest lower Order. {0} must be a number with "." as the decimal separator, as
        /// GetOrder formats it.
        /// </summary>
        internal static string lessthanWhereXml = @"<View Scope=""RecursiveAll""><Query><Where><Lt><FieldRef Name=""Order"" /><Value Type=""Number"">{0}</Value></Lt></Where><OrderBy><FieldRef Name=""Order"" Ascending=""FALSE""/></OrderBy></Query><RowLimit>1</RowLimit><ViewFields><FieldRef Name='Order' /></ViewFields></View>";
        /// <summary>
        /// Mirror of lessthanWhereXml: strictly greater than {0}, sorted ascending with one row, so
        /// the row returned is the closest higher Order.
        /// </summary>
        internal static string morethanWhereXml = @"<View Scope=""RecursiveAll""><Query><Where><Gt><FieldRef Name=""Order"" /><Value Type=""Number"">{0}</Value></Gt></Where><OrderBy><FieldRef Name=""Order"" Ascending=""TRUE""/></OrderBy></Query><RowLimit>1</RowLimit><ViewFields><FieldRef Name='Order' /></ViewFields></View>";

        /// <summary>
        /// Adds no state of its own; the context goes straight to the base constructor.
        /// </summary>
        internal command(HttpContext context) : base(context)
        {

        }

        /// <summary>
        /// Decides whether this request gets handled by GetNewOrder at all.
        /// </summary>
        protected override void HandleRequest()
        {
            // The dispatch runs for every action type except h.ActionType.GetNewOrder; for that
            // type GetNewOrder is not called and nothing is written here.
            if (command != h.ActionType.GetNewOrder)
            {
                this.GetNewOrder();
            }
        }

        /// <summary>
        /// Opens the web, checks permissions, runs the selected action, then logs completion and
        /// writes result. A branch's result stays in the captured local result, so the write
        /// happens outside the elevated block.
        /// </summary>
        private void GetNewOrder()
        {
            // Clearing first keeps entries from an earlier request out of this log, since
            // SPServices below appends to the same builder.
            this.logText.Clear();
            this.logText.Append("Request started; ");
            // Logs every parameter key with its value, plus version and server details. The
            // doubled braces in the interpolated string produce literal braces in the log.
            this.logText.Append($@"params ={{ {String.Join("; ", from string key in this.parameters.Keys select key + ": '" + this.GetValue(key) + "'")}; ver:{this.parameters.KanbanVersion}; SP:{this.parameters.SharePointVersion}; WFE Servers: {this.parameters.Servers}}}; ");

            // Stays empty unless a branch assigns it. That covers denied access, an unmatched
            // action, a swallowed GetListData failure, and a content type or field that is not
            // found.
            var result = String.Empty;

            this.logText.Append($@"Get siteURL; ");
            var webUrl = this.GetValue("siteURL");
            // With no usable siteURL the web is opened at debugWebUrl instead.
            if (String.IsNullOrWhiteSpace(webUrl)) webUrl = debugWebUrl;

            this.logText.Append($@"RunWithElevatedPrivileges; ");
            // The caller is read before elevation because the SPSite opened inside the delegate
            // runs under the elevated identity. Its web.CurrentUser would therefore not be this
            // user.
            var user = SPContext.Current.Web.CurrentUser;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // The site comes from debugSiteUrl and the web from webUrl within it. Both are
                // disposed by the using blocks before the delegate ends.
                using (SPSite site = new SPSite(debugSiteUrl))
                {
                    using (SPWeb web = site.OpenWeb(webUrl))
                    {
                        logText.Append($@"Web is opened ({web.CurrentUser?.LoginName}); ");
                        // This return leaves only the delegate. Execution still logs completion
                        // and writes the empty result.
                        if (user == null || !web.DoesUserHavePermissions(user.LoginName, SPBasePermissions.ViewListItems))
                        {
                            logText.Append($@"Access denied; ");
                            return;
                        }
                        // Most branches call this SPServices instance. It receives the open site
                        // and web, info and the shared log builder.
                        var manager = new Prirador.KanbanTaskManager.SPServices(site, web, info, logText);
                        logText.Append($@"Handle command; ");

                        // Each case picks either Serialize or JSSerialize, and that choice is part
                        // of the response format for that action. Swapping the serializer changes
                        // what the caller receives.
                        switch (command)
                        {
                            case h.ActionType.GetListsTree:
                                var lists = manager.GetLists();
                                result = SerializeHelper.Serialize<List<ListData>>(lists);
                                break;
                            case h.ActionType.GetListData:
                                // Any exception from GetListData or its serialization is
                                // discarded, leaving result empty.
                                try
                                {
                                    ListData listResult = manager.GetListData(this.parameters);
                                    result = SerializeHelper.Serialize<ListData>(listResult);
                                }
                                catch { }
                                break;
                            case h.ActionType.GetListMembers:
                                var member = manager.GetListMembers(this.parameters, this.GetValue("fieldName"));
                                result = SerializeHelper.JSSerialize<List<UserData>>(member);
                                break;
                            case h.ActionType.GetSearchMembersResult:
                                String query = GetValue("q");
                                var users = manager.FindUsers(this.parameters, query);
                                result = SerializeHelper.JSSerialize<List<UserData>>(users);
                                break;
                            case h.ActionType.GetUsers:
                                var users2 = manager.GetUsers(this.parameters);
                                result = SerializeHelper.JSSerialize<List<UserData>>(users2);
                                break;
                            case h.ActionType.UpdateUser:
                                // A blank userName makes the lookup go by currentUserID instead.
                                var user2 = String.IsNullOrWhiteSpace(this.userName) ? manager.GetUser(this.parameters, this.currentUserID) : manager.GetUser(this.parameters, this.userName);
                                result = SerializeHelper.JSSerialize<UserData>(user2);
                                break;
                            case h.ActionType.GetWebsTree:
                                var webs = manager.GetWebs();
                                result = SerializeHelper.Serialize<List<WebData>>(webs);
                                break;
                            case h.ActionType.GetRootWebTree:
                                var webTree = manager.GetRootWebTree();
                                result = SerializeHelper.Serialize<WebTreeData>(webTree);
                                break;
                            case h.ActionType.GetWebData:
                                var web1 = manager.GetWebData();
                                result = SerializeHelper.Serialize<WebData>(web1);
                                break;
                            case h.ActionType.GetContentTypes:
                                var site1Types = manager.GetContentTypes();
                                result = SerializeHelper.Serialize(site1Types);
                                break;
                            case h.ActionType.GetContentType:
                                string cthypeId = GetValue("contentTypeID");
                                // Compares the string form of each content type id with the
                                // contentTypeID parameter; no match leaves result empty.
                                var contentType = web.ContentTypes.Cast<SPContentType>().FirstOrDefault(w => w.Id.ToString() == cthypeId);
                                if (contentType != null)
                                {
                                    string fieldType = GetValue("fieldType");
                                    string fieldsName = GetValue("fieldsName");

                                    // There are three modes. With no fieldType and no fieldsName
                                    // it returns name and id. With no fieldType but some
                                    // fieldsName it returns field metadata. With fieldType
                                    // "choices" it returns the named field's choice values.
                                    if (String.IsNullOrWhiteSpace(fieldType))
                                    {
                                        if (String.IsNullOrEmpty(fieldsName))
                                        {
                                            DSContentType output = new DSContentType();

                                            output = new DSContentType
                                            {
                                                Name = contentType.Name,
                                                Id = contentType.Id.ToString()
                                            };
                                            result = SerializeHelper.Serialize<DSContentType>(output);
                                        }
                                        else
                                        {
                                            // fieldsName is a semicolon-separated list of internal
                                            // names compared case-insensitively. "Title;Status"
                                            // keeps just those two fields, while a leading "*"
                                            // keeps every field.
                                            var lFields = fieldsName.Split(';');
                                            var wild = fieldsName.StartsWith("*");

                                            var globalFields = new List<FieldData>();

                                            SPContentType ctCheck = null;

                                            // With source lists configured, fields come from each
                                            // list's copy of the content type. Otherwise they come
                                            // from the web's content type.
                                            if (info.Source.Lists.Count > 0)
                                            {
                                                foreach (var l in info.Source.Lists)
                                                {
                                                    var relatedFields = manager.GetContentTypeFields(l.URL, new Guid(l.ListID), contentType.Id);
                                                    if (relatedFields.Any())
                                                    {
                                                        globalFields.AddRange(relatedFields.Where(f => wild || lFields.Any(c => c.ToLower() == f.internalName.ToLower()) ));
                                                    }
                                                }

                                                globalFields.ForEach(f =>
                                                {
                                                    // unique is true unless the type and name pair
                                                    // appears exactly as many times as there are source
                                                    // lists. With 3 lists, a field found in 2 gives 2 ≠
                                                    // 3, so it is unique; a field found in all 3 is not.
                                                    f.unique = !(globalFields.Count(c => c.type == f.type && c.name == f.name) == info.Source.Lists.Count);
                                                });

                                                // When nothing matched, result stays empty rather
                                                // than holding an empty JSON list.
                                                if (globalFields.Count > 0)
                                                {
                                                    // Copies from different lists collapse by
                                                    // internalName, type and name, keeping the first
                                                    // one. Its unique flag was already set above.
                                                    result = SerializeHelper.JSSerialize<List<FieldData>>(globalFields.GroupBy(f => new
                                                    {
                                                        f.internalName,
                                                        f.type,
                                                        f.name
                                                    }).Select(g => g.First()).ToList());
                                                }
                                            }
                                            else
                                            {
                                                ctCheck = web.ContentTypes.Cast<SPContentType>().FirstOrDefault(f => f.Id == contentType.Id);
                                                if (ctCheck != null)
                                                {
                                                    var fds = manager.GetFieldsData(ctCheck.Fields.Cast<SPField>().ToList());

                                                    // Same wildcard and name filter as the list path,
                                                    // applied to the web content type's fields.
                                                    globalFields = fds.Where(d => wild || lFields.Any(c => c.ToLower() == d.internalName.ToLower())).ToList();
                                                    result = SerializeHelper.JSSerialize<List<FieldData>>(globalFields);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (fieldType.ToLower() == "choices")
                                        {
                                            // Finds the field by internal name case-insensitively
                                            // and casts it to SPFieldChoice. A missing field or
                                            // one of another type throws here.
                                            var choices = ((SPFieldChoice)contentType.Fields.Cast<SPField>().FirstOrDefault(f => f.InternalName.ToLower() == fieldsName.ToLower())).Choices.Cast<string>().ToList();
                                            result = SerializeHelper.Serialize<List<string>>(choices);
                                        }
                                    }
                                }
                                break;
                            case h.ActionType.GetListsViews:
                                var views = new Dictionary<string, object>();
                                // GetListPair yields tuples of web URL and list id. Results are
                                // keyed by the list id string, so a repeated list id makes Add
                                // throw.
                                foreach (var pair in this.GetListPair())
                                {
                                    var listurl = pair.Item1;
                                    var listid = pair.Item2;
                                    views.Add(listid.ToString(), manager.GetListViews(listurl, listid));
                                }
                                result = SerializeHelper.JSSerialize(views);
                                break;
                            case h.ActionType.GetListsContentTypes:
                                var serializeddata = new Dictionary<string, object>();
                                foreach (var pair in this.GetListPair())
                                {
                                    var listurl = pair.Item1;
                                    var listid = pair.Item2;
                                    serializeddata.Add(listid.ToString(), manager.GetListContentTypes(listurl, listid));
                                }
                                result = SerializeHelper.JSSerialize(serializeddata);
                                break;
                            case h.ActionType.GetFields:
                                var fields = new List<FieldData>();
                                // The ct parameter is passed to GetFields for every list pair.
                                var ctype = this.GetValue("ct");

                                logText.Append("Get List Pair;");
                                var sourcepairs = this.GetListPair();
                                logText.Append("Loop pairs;");
                                foreach (var pair in sourcepairs)
                                {
                                    if (pair != null)
                                    {
                                        var listurl = pair.Item1;
                                        var listid = pair.Item2;
                                        var tmpfields = manager.GetFields(listurl, listid, ctype);

                                        // The check uses manager.List right after GetFields for
                                        // this pair. For callers without ManageLists, fillIn is
                                        // switched off on choice and multi-choice fields.
                                        if (!manager.List.DoesUserHavePermissions(user, SPBasePermissions.ManageLists))
                                        {
                                            tmpfields.Where(t => t.type == SPFieldType.Choice || t.type == SPFieldType.MultiChoice).ToList().ForEach(w => (w as ChoiceFieldData).fillIn = false);
                                        }

                                        fields.AddRange(tmpfields);
                                    }
                                }

                                logText.Append("Check unique;");
                                fields.ForEach(f => {
                                    var find = fields.Where(w => w.type == f.type && w.internalName == f.internalName);
                                    // Same counting rule as the content-type branch, but keyed on
                                    // type and internalName and measured against the number of
                                    // list pairs. With 2 pairs, a field in both gives count 2, so
                                    // unique is false.
                                    f.unique = !(find.Count() == sourcepairs.Count);

                                    if (!f.unique)
                                    {
                                        // For a field shared by all lists, each copy absorbs the
                                        // listChoices of the other copies, one entry per ListID
                                        // not already present. Whichever copy survives the
                                        // grouping below then carries every list's choices.
                                        switch (f.type)
                                        {
                                            case SPFieldType.Choice:
                                            case SPFieldType.MultiChoice:
                                                var choice = f as ChoiceFieldData;

                                                foreach (var w in find.ToList().SelectMany(s => (s as ChoiceFieldData).listChoices).ToList())
                                                {
                                                    if (!choice.listChoices.Any(a => a.ListID == w.ListID))
                                                    {
                                                        choice.listChoices.Add(w);
                                                    }
                                                }
                                                break;
                                        }
                                    }

                                    //Add (InternalName) for fieldnames
                                    if (sourcepairs.Count == 1)
                                    {
                                        // Renaming happens while iterating. With two fields named
                                        // Status, the first one visited gets the suffix, and the
                                        // second then finds only itself and keeps its name.
                                        var finds = fields.Where(w => w.name == f.name);

                                        if (finds != null && finds.Count() > 1)
                                        {
                                            f.name = f.name + " (" + f.internalName + ")";

                                        }
                                    }
                                });

                                logText.Append("JSSerialize;");
                                // The final list keeps the first field per internalName and type
                                // and is sorted by display name.
                                result = SerializeHelper.JSSerialize<List<FieldData>>(fields.GroupBy(d => new { d.internalName, d.type }).Select(g => g.First()).OrderBy(o => o.name).ToList());
                                break;
                            case h.ActionType.GetLookupData:
                                // The lookup list is found by listID in the opened web, and values
                                // are gathered for the fieldName field.
                                var data = new LookupValueResult() { listId = listID.ToString() };
                                var list = web.Lists.GetList(listID, false);
                                var fName = GetValue("fieldName");
                                var values = new List<LookupValue>();
                                var field = list.Fields.GetFieldByInternalName(fName);
                                                                
                                // BusinessData fields go through GetBDCValues. Any other field is
                                // cast to SPFieldLookup, which throws if it is not a lookup.
                                if(field.TypeAsString == "BusinessData")
                                {
                                    values.AddRange(this.GetBDCValues((SPBusinessDataField)field));
                                }
                                else
                                {
                                    values.AddRange(this.GetFieldValues((SPFieldLookup)field));
                                }

                                data.values = values;
                                // TotalCount is simply the number of values returned.
                                data.TotalCount = data.values.Count;

                                result = SerializeHelper.JSSerialize<LookupValueResult>(data);
                                break;
                            case h.ActionType.GetOrder:
                                var add = this.GetListPair();
                                var order = this.GetValue("command");
                                // The order value arrives with "." as its separator. That is
                                // swapped for the current culture's separator because
                                // Convert.ToDecimal parses with the current culture, so "1.5"
                                // becomes "1,5" under a comma culture.
                                var answerOrder = Convert.ToDecimal(this.GetValue("order").Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                                // The command parameter is read separately from the command field.
                                // "lessthan" starts at 0 and keeps the largest per-list value;
                                // otherwise it starts at int.MaxValue and keeps the smallest.
                                decimal resultOrder = order == "lessthan" ? 0 : int.MaxValue;

                                foreach (var pair in add)
                                {
                                    var tempOrder = answerOrder;
                                    var spQuery = new SPQuery()
                                    {
                                        RowLimit = 1
                                    };
                                    // The decimal goes back to "." form for CAML, which does not
                                    // follow the server culture.
                                    spQuery.ViewXml = String.Format(order == "lessthan" ? lessthanWhereXml : morethanWhereXml, answerOrder.ToString().Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, "."));

                                    using (SPWeb web2 = site.OpenWeb(pair.Item1))
                                    {
                                        var items = web2.Lists.GetList(pair.Item2, false).GetItems(spQuery);
                                        // One row gives that list's neighbouring Order. No row
                                        // gives 0 for lessthan and answerOrder + 100 otherwise, so
                                        // order 5 with morethan on an empty list yields 105.
                                        if (items.Count == 1)
                                        {
                                            tempOrder = Convert.ToDecimal(items[0]["Order"]);
                                        }
                                        else if (items.Count == 0)
                                        {
                                            if (order == "lessthan")
                                            {
                                                tempOrder = 0;
                                            }
                                            else
                                            {
                                                tempOrder = answerOrder + 100;
                                            }
                                        }

                                        // Example: order 10, lessthan, list A's nearest is 7 and
                                        // list B has none (0), so the result is 7. A command that
                                        // is neither lessthan nor morethan runs the morethan query
                                        // but never updates resultOrder, which stays int.MaxValue.
                                        if (order == "lessthan" && tempOrder > resultOrder)
                                        {
                                            resultOrder = tempOrder;
                                        }
                                        else if (order == "morethan" && tempOrder < resultOrder)
                                        {
                                            resultOrder = tempOrder;
                                        }
                                    }
                                }

                                // Returned as a plain number string with "." as separator, not
                                // passed through a serializer.
                                result = resultOrder.ToString().Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                                break;
                            case h.ActionType.GetTaxonomy:
                                String fieldName = GetValue("fieldName");
                                String taxonomyQuery = GetValue("q");
                                // The taxonomy search for fieldName with text q is done entirely
                                // by SPServices.
                                var taxonomyResult = manager.FindTaxonomy(parameters, fieldName, taxonomyQuery);
                                result = SerializeHelper.JSSerialize<List<LookupValue>>(taxonomyResult);
                                break;
                        }
                    }
                }
            });

            // Reached after any branch or denial. An exception from a branch other than
            // GetListData leaves RunWithElevatedPrivileges and skips this line and the write.
            logText.Append($@"Request complete");
            // WirteResult sends whatever result holds, which may be the empty string.
            WirteResult(result);
        }
    }
}
