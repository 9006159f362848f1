/*
 * Keeps user redirect rules in a hidden generic list named by ConfigListName, creating the list
 * and its columns the first time any operation needs it. The save, delete and read methods each
 * wrap their work in a delegate run through SPSecurity.RunWithElevatedPrivileges. Inside it they
 * open a new SPSite by the current site's ID, set AllowUnsafeUpdates and reset it in a finally
 * block. All of them reach the list through GetStorageList, so whichever call comes first may
 * create it. Errors are written through TraceHelper; SaveRedirect rethrows them, while the other
 * methods swallow them.
 */
using System;
using Microsoft.SharePoint;
using System.Data;
using System.Security;
using System.Web;

namespace Prirador.SharePoint.UserRedirect
{
    static internal class Util
    {
        /// <summary>
        /// Name of the storage list and internal names of its columns; the CAML queries and item
        /// indexers below refer to columns by exactly these strings.
        /// </summary>
        internal const string ConfigListName = "PriradorUserRdirectConfig";
        internal const string SourceUrlField = "VSourceUrl";
        internal const string UsersToRedirectField = "VUsersToRedirect";
        internal const string DestinationUrlField = "VDestinationUrl";
        internal const string RedirectStartField = "VRedirectStart";
        internal const string RedirectEndField = "VRedirectEnd";
        internal const string RedirectEnabledField = "VRedirectEnabled";
        internal const string AllowedUsersField = "VUserRedirectAllowedUsers";
        
        /// <summary>
        /// Returns the storage list, creating and configuring it when the lookup fails; returns
        /// null only when web is null.
        /// </summary>
        static SPList GetStorageList(SPWeb web)
        {
            SPList list = null;
                
            if (web != null)
	        {
                try
                {
                    // The Lists indexer throws when no list has this name, so any exception here
                    // sends control into the creation branch.
                    list = web.Lists[ConfigListName];
                }
                catch
                {
                    web.Lists.Add(ConfigListName, ConfigListName, SPListTemplateType.GenericList);
                    // The web is updated before the new list is fetched again by name, so the
                    // following field additions work on the stored list.
                    web.Update();

                    list = web.Lists[ConfigListName];

                    // Source, users and destination are required multi-line text columns, start
                    // and end are optional dates, and the enabled flag is a required Boolean.
                    if (!list.Fields.ContainsField(SourceUrlField))
                        list.Fields.Add(SourceUrlField, SPFieldType.Note, true);

                    if (!list.Fields.ContainsField(UsersToRedirectField))
                        list.Fields.Add(UsersToRedirectField, SPFieldType.Note, true);

                    if (!list.Fields.ContainsField(DestinationUrlField))
                        list.Fields.Add(DestinationUrlField, SPFieldType.Note, true);

                    if (!list.Fields.ContainsField(RedirectStartField))
                        list.Fields.Add(RedirectStartField, SPFieldType.DateTime, false);

                    if (!list.Fields.ContainsField(RedirectEndField))
                        list.Fields.Add(RedirectEndField, SPFieldType.DateTime, false);

                    if (!list.Fields.ContainsField(RedirectEnabledField))
                        list.Fields.Add(RedirectEnabledField, SPFieldType.Boolean, true);

                    // Hiding the list keeps it out of the site's normal navigation; list.Update
                    // persists both the new fields and this flag.
                    list.Hidden = true;

                    list.Update();
                }
	        }

            return list;
        }

        /// <summary>
        /// Inserts or updates one rule keyed by source URL and user string, after rejecting a rule
        /// that would reverse an existing one; runs elevated and rethrows any failure to the
        /// caller.
        /// </summary>
        internal static void SaveRedirect(
              string sourceUrl
            , string usersToRedirect
            , string destinationUrl
            , DateTime? redirectStart
            , DateTime? redirectEnd
            , bool redirectEnabled
            )
        {

            SPSecurity.CodeToRunElevated action = delegate
            {
                // A new SPSite is opened inside the elevated delegate because objects taken from
                // SPContext keep the calling user's rights; only the ID is read from the context.
                using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                    {
                        try
                        {
                            // Needed so list creation and item writes are allowed during GET
                            // requests; the finally block turns it off again.
                            elevatedWeb.AllowUnsafeUpdates = true;

                            SPList list = GetStorageList(elevatedWeb);

                            if (list != null)
                            {
                                // "%20" is first turned into a space, then the whole URL is
                                // encoded, so "/a/my%20page" becomes "%2fa%2fmy+page"; the same
                                // text is stored and compared later.
                                string source = HttpUtility.UrlEncode(sourceUrl.Replace("%20"," "));
                                string destination = HttpUtility.UrlEncode(destinationUrl);
                                // The user string is escaped only for embedding into the CAML XML
                                // of both queries.
                                string escapedUsers = SecurityElement.Escape(usersToRedirect);

                                // Check for cycling
                                string loopCheckQuery = string.Format(
    "<Where><And><And><Eq><FieldRef Name=\"{0}\"/><Value Type=\"Note\">{1}</Value></Eq><Contains><FieldRef Name=\"{2}\"/><Value Type=\"Note\">{3}</Value></Contains></And><Eq><FieldRef Name=\"{4}\"/><Value Type=\"Note\">{5}</Value></Eq></And></Where>",
                                    DestinationUrlField,
                                    source,
                                    UsersToRedirectField,
                                    escapedUsers,
                                    SourceUrlField,
                                    destination
                                    );

                                // Finds a rule going the opposite way for an overlapping user
                                // string: with an existing rule B to A for user x, saving A to B
                                // for x matches Destination = A, Users contains x and Source = B,
                                // and the save is aborted.
                                SPQuery loopCheckSpQuery = new SPQuery();
                                loopCheckSpQuery.RowLimit = uint.MaxValue;
                                loopCheckSpQuery.Query = loopCheckQuery;

                                SPListItemCollection loops = list.GetItems(loopCheckSpQuery);
                                if (loops != null && loops.Count > 0)
                                {
                                    throw new InvalidOperationException(string.Format(
                                        "PriradorUserRedirect. Attempt to add cycling redirect detected from '{0}' to '{1}' for users '{2}'.",
                                        sourceUrl,
                                        destinationUrl,
                                        usersToRedirect));
                                }

                                // Update redirection for specified user if exists
                                SPQuery spQuery = new SPQuery();
                                // Looks for an existing rule with the same encoded source and
                                // exactly the same escaped user string; a match is overwritten,
                                // otherwise a new item is added.
                                string queryString = "<Where><And><Eq><FieldRef Name=\"{0}\"/><Value Type=\"Note\">{1}</Value></Eq><Eq><FieldRef Name=\"{2}\"/><Value Type=\"Note\">{3}</Value></Eq></And></Where>";
                                string query = string.Format(queryString, SourceUrlField, source, UsersToRedirectField, escapedUsers);
                                spQuery.RowLimit = uint.MaxValue;
                                spQuery.Query = query;
                                SPListItemCollection items = list.GetItems(spQuery);
                                SPListItem item = null;
                                if (items != null && items.Count > 0)
                                {
                                    // If several items match, only the first one returned is
                                    // updated.
                                    item = items[0];
                                }
                                else
                                {
                                    item = list.AddItem();
                                }

                                item[SourceUrlField] = source;
                                // The user string is stored as passed in, while both URLs are
                                // stored in their encoded form.
                                item[UsersToRedirectField] = usersToRedirect;
                                item[DestinationUrlField] = destination;
                                // Null start or end values are written as empty dates.
                                item[RedirectStartField] = redirectStart;
                                item[RedirectEndField] = redirectEnd;
                                item[RedirectEnabledField] = redirectEnabled;
                                item.Update();
                            }
                        }
                        catch (Exception exc)
                        {
                            TraceHelper.TraceMessage(exc.ToString());
                            // Rethrowing after tracing lets callers of SaveRedirect see the cycle
                            // error and any other failure.
                            throw;
                        }
                        finally
                        {
                            elevatedWeb.AllowUnsafeUpdates = false;
                        }
                    }
                }
            };

            SPSecurity.RunWithElevatedPrivileges(action);
        }

        /// <summary>
        /// Deletes the rule with the given list item ID, running elevated; failures are only
        /// traced, so the caller cannot tell whether anything was removed.
        /// </summary>
        internal static void DeleteRedirect(int id)
        {

            SPSecurity.CodeToRunElevated action = delegate
            {
                using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                    {
                        try
                        {
                            elevatedWeb.AllowUnsafeUpdates = true;

                            SPList list = GetStorageList(elevatedWeb);

                            if (list != null)
                            {
                                SPListItem item = list.GetItemById(id);
                                if (item != null)
                                {
                                    item.Delete();
                                }

                                // Updates the list after removing the item; this step also runs
                                // when no item was deleted.
                                list.Update();
                            }
                        }
                        catch (Exception exc)
                        {
                            TraceHelper.TraceMessage(exc.ToString());
                        }
                        finally
                        {
                            elevatedWeb.AllowUnsafeUpdates = false;
                        }
                    }
                }
            };

            SPSecurity.RunWithElevatedPrivileges(action);
        }

        /// <summary>
        /// Returns every rule as a DataTable of the list items, or null when the list could not be
        /// obtained or reading failed.
        /// </summary>
        internal static DataTable GetRedirects()
        {
            DataTable result = null;
            SPSecurity.CodeToRunElevated action = delegate
            {
                using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                    {
                        try
                        {
                            // Set even for this read because GetStorageList may create the list on
                            // this call.
                            elevatedWeb.AllowUnsafeUpdates = true;

                            SPList list = GetStorageList(elevatedWeb);

                            if (list != null)
                            {
                                // result is a captured local; RunWithElevatedPrivileges runs the
                                // delegate before returning, so the value is set by the time the
                                // method returns it.
                                result = list.Items.GetDataTable();
                            }
                        }
                        catch (Exception exc)
                        {
                            TraceHelper.TraceMessage(exc.ToString());
                        }
                        finally
                        {
                            elevatedWeb.AllowUnsafeUpdates = false;
                        }
                    }
                }
            };

            SPSecurity.RunWithElevatedPrivileges(action);

            return result;
        }

        /// <summary>
        /// Returns a DataTable holding the rule whose item ID equals id, using a CAML query on the
        /// built-in ID column; null when the list is missing or an error was traced.
        /// </summary>
        internal static DataTable GetRedirectById(int id)
        {
            DataTable result = null;
            SPSecurity.CodeToRunElevated action = delegate
            {
                using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                    {
                        try
                        {
                            elevatedWeb.AllowUnsafeUpdates = true;

                            SPList list = GetStorageList(elevatedWeb);

                            if (list != null)
                            {
                                var query = new SPQuery();
                                // ID is a Counter column, so the integer is formatted directly
                                // into the Value element; for id 7 the query compares ID with 7.
                                string queryString = "<Where><Eq><FieldRef Name=\"ID\"/><Value Type=\"Counter\">{0}</Value></Eq></Where>";
                                string querystr = string.Format(queryString, id);
                                query.RowLimit = uint.MaxValue;
                                query.Query = querystr;

                                var items = list.GetItems(query);

                                if (items != null)
                                {
                                    result = items.GetDataTable();
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            TraceHelper.TraceMessage(exc.ToString());
                        }
                        finally
                        {
                            elevatedWeb.AllowUnsafeUpdates = false;
                        }
                    }
                }
            };

            SPSecurity.RunWithElevatedPrivileges(action);

            return result;
        }
    }
}
