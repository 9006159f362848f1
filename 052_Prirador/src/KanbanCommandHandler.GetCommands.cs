/*
 * Answers the read commands of the Kanban API by opening the site and web for the request,
 * branching on the owner's command, and writing one JSON string to Output. Card requests build a
 * single card through KanbanItemsProvider. Comment and history requests walk the versions of one
 * list item. Field requests turn the requested columns into a name-to-value map. Board activity
 * pages through every configured source list and collects the changes between consecutive versions
 * of each item. Every branch reads its inputs from Owner (ids, config, parameters, trace log), and
 * the site and web are disposed when the branch ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Prirador.KanbanTaskManager;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Model.Dto;

internal partial class KanbanCommandHandler : ApiHandlerBase
{
  private sealed partial class GetCommandRunner
  {
    /// <summary>
    /// Builds Output for the command held in Owner.Command; a command with no matching case leaves
    /// Output unchanged.
    /// </summary>
    internal void Run()
    {
      using (SPSite spSite = new SPSite(Owner.SiteUrl))
      {
        // The web is opened by WebUrl inside the site from Owner.SiteUrl, and every case reads
        // lists through it, apart from board activity, which opens one web per source list.
        using (SPWeb web = spSite.OpenWeb(WebUrl))
        {
          switch (Owner.Command)
          {
            // GetCard and RefreshCard share one path: load the item, build its card for the
            // swimlane given in the request, and serialize it.
            case LicenseStep.GetCard:
            case LicenseStep.RefreshCard:
            {
              SPList cardList = web.Lists.GetList(Owner.ListId, false);
              SPListItem objListItem = cardList.GetItemById(Owner.ItemId);
              KanbanItemsProvider kanbanItemsProvider = new KanbanItemsProvider(new SwimlaneProvider(Owner.Config, Owner.Site, Owner.ViewType), Owner.CurrentUser.ID, Owner.ViewType);
              string swimlane = Owner.GetParameter("swimlane");
              Owner.TraceLog.Append("fSwimlane=" + swimlane + ";");
              var objItem = kanbanItemsProvider.Create(objListItem, false, swimlane);
              // Child counts are loaded only when subtasks are on and CardMode is 0; in any other
              // mode the card's children are left as the provider created them.
              if (Owner.Config.UseSubtasks && Owner.CardMode == 0)
              {
                Owner.TraceLog.Append("itemsProvider.Generate fill parent;");
                ListItemExtensions.LoadChildrenCounts(objItem.children, cardList, objListItem.ID, Owner.Config.Parentlookup);
              }
              // Clean runs after the card and its child counts are built and before serialization.
              kanbanItemsProvider.Clean();
              Output = SerializeHelper.JSSerialize(objItem);
              break;
            }
            case LicenseStep.GetComments:
              // Each version of the item whose comment field holds text becomes one comment, in
              // the order the version collection returns them.
              List<CommentData> comments = new List<CommentData>();
              string commentFieldName = Owner.GetParameter("fieldName");
              ImageFormat = SPServices.GetImageFormat(Owner.Config, web);
              // The fieldName parameter is required; a null or empty value stops the request here,
              // before any list is read.
              Guard.ThrowIfNullOrEmpty(commentFieldName, "FieldName");
              SPList commentList = web.Lists[Owner.ListId];
              SPListItemVersionCollection versions = commentList.GetItemById(Owner.ItemId).Versions;
              SPTimeZone timeZone = web.RegionalSettings.TimeZone;
              // A value such as "Notes|Remarks" names alternatives, and the first one found among
              // the list's fields is used. The check is "> 0", so a value starting with '|' is
              // used as it stands.
              if (commentFieldName.IndexOf('|') > 0)
                commentFieldName = commentFieldName.Split('|').FirstOrDefault(field => FieldHelper.FindField(commentList.Fields, field) != null);
              Owner.TraceLog.Append("foreach versions; ");
              foreach (SPListItemVersion row in versions)
              {
                if (row[commentFieldName] != null && !string.IsNullOrEmpty(row[commentFieldName].ToString()))
                {
                  string content = StringExtensions.RestoreImageSrc(row[commentFieldName] == null ? "" : row[commentFieldName].ToString());
                  var author = new UserData(row.CreatedBy.User, ImageFormat, web);
                  DateTime created = row.Created;
                  // Version times are converted from UTC to the web's regional time zone before
                  // they are sent.
                  DateTime localTime = timeZone.UTCToLocalTime(created);
                  CommentData commentData = new CommentData(content, localTime, author);
                  comments.Add(commentData);
                }
              }
              Output = SerializeHelper.JSSerialize<List<CommentData>>(comments);
              break;
            // Item history compares each version with the one before it and keeps only the
            // versions that changed at least one compared field.
            case LicenseStep.GetItemHistory:
            {
              SPServices spServices = new SPServices(spSite, web, Owner.TraceLog, Owner.Config);
              List<HistoryItem> history = new List<HistoryItem>();
              // Only the fields the board configuration requires are compared, minus the reserved
              // names, so system columns never appear as changes.
              string[] comparedFieldNames = Owner.Config.GetRequiredFieldNames().Except(Constants.ReservedFieldNames).ToArray();
              List<FieldData> fields = spServices.GetFields(web, Owner.ListId, null);
              SPListItemVersionCollection source = web.Lists[Owner.ListId].GetItemById(Owner.ItemId).Versions;
              Dictionary<string, string> previousValues = new Dictionary<string, string>();
              // Versions are sorted oldest first, so previousValues always holds the version just
              // before the current one. The first version is compared against an empty map, so any
              // compared field with a value counts as changed.
              foreach (SPListItemVersion listItemVersion in 
                      source.Cast<SPListItemVersion>().OrderBy(v => v.Created))
              {
                List<string> internalNames = new List<string>();
                foreach (SPField field in listItemVersion.Fields)
                  internalNames.Add(field.InternalName);
                Dictionary<string, string> versionValues = ListItemExtensions.GetVersionFieldValues(listItemVersion, internalNames);

                // GetChangedValues receives the field metadata from GetFields along with both
                // value maps and the names to compare.
                Dictionary<string, string> changedValues = Owner.GetChangedValues(previousValues, versionValues, comparedFieldNames, fields);
                if (changedValues.Keys.Any<string>())
                  history.Add(new HistoryItem()
                  {
                    VersionId = listItemVersion.VersionId,
                    VersionLabel = listItemVersion.VersionLabel,
                    IsCurrentVersion = listItemVersion.IsCurrentVersion,
                    ChangeValues = changedValues,
                    CreatedBy = versionValues["Editor"],
                    Created = versionValues["Modified"]
                  });
                // The current version's values become the baseline for the next iteration.
                previousValues = ListItemExtensions.GetVersionFieldValues(listItemVersion, internalNames);
              }
              Output = SerializeHelper.JSSerialize<List<HistoryItem>>(history);
              break;
            }
            // Returns the requested fields of one item as a map from key to value, or default
            // values when there is no item to read from.
            case LicenseStep.GetItemFields:
            {
              // Unsafe updates are allowed only for the length of this case and switched off again
              // after serialization.
              web.AllowUnsafeUpdates = true;
              var itemProperties = new Dictionary<string, object>();

              SPList list;

              SPListItem objListItem = null;
              ImageFormat = SPServices.GetImageFormat(Owner.Config, web);
              Owner.TraceLog.Append("Get listID; ");
              list = web.Lists.GetList(Owner.ListId, false);
              Owner.TraceLog.Append("Get itemID; ");
              // A negative ItemId still loads the item with the matching positive id. An id of 0
              // loads nothing, so every field falls back to its default.
              int itemId = Math.Abs(Owner.ItemId);
              Owner.TraceLog.Append("Get item, itemID =" + Owner.ItemId + "; ");
              objListItem = itemId > 0 ? list.GetItemById(itemId) : null;
              // The fields parameter is a comma-separated list of field names; it must be present,
              // because Split is called on it directly.
              List<string> strings = (Owner.GetParameter("fields").Split(',')).ToList();
              Owner.TraceLog.Append("Add parent task value");
              // parentTask must be numeric; Convert.ToInt32 throws on other text. A missing
              // parameter counts as 0, meaning no parent.
              int parentTask = Convert.ToInt32(Owner.GetParameter("parentTask") ?? "0");
              string parentRow = Owner.GetParameter("parentRow") ?? "";
              string parentColumn = Owner.GetParameter("parentColumn") ?? "";
              // When a parent task is given, the parent lookup is always added, and the swimlane
              // and column fields are added only when the request also gives a parent row or
              // column. This lets the defaults below prefill them.
              if (parentTask != 0)
              {
                strings.Add(Owner.Config.Parentlookup);
                Owner.TraceLog.Append("Add swimlane task value; ");
                if (!string.IsNullOrWhiteSpace(parentRow) && Owner.Config.Swimlanes != null && Owner.Config.Swimlanes.Field != null && Owner.Config.Swimlanes.Field.InternalName != null)
                {
                  strings.Add(Owner.Config.Swimlanes.Field.InternalName);
                }
                Owner.TraceLog.Append("Add column task value; ");
                if (!string.IsNullOrWhiteSpace(parentColumn))
                {
                  strings.Add(Owner.Config.ColumnFieldName);
                }
              }
              Owner.TraceLog.Append("Loop  fields; ");

              foreach (string fieldName in strings)
              {
                Owner.TraceLog.Append("fieldName=" + fieldName + "; ");
                SPField field = FieldHelper.FindField(list.Fields, fieldName);
                if (field != null)
                {
                  // Keys are plain field names when ItemId is positive. Otherwise they carry the
                  // field title as well: for example "Status" titled "State" becomes
                  // "Status|State".
                  string name = Owner.ItemId > 0 ? fieldName : fieldName + "|" + field.Title;
                  Owner.TraceLog.Append("field.Type=" + field.Type.ToString() + "; ");
                  // A field listed twice, for example the parent lookup both requested and added
                  // above, is handled only once.
                  if (!itemProperties.ContainsKey(name))
                  {
                    switch (field.Type)
                    {
                     // Attachments are skipped for document libraries. For new or negative ids the
                     // field default is used. Otherwise each attachment gets a URL, and it is
                     // marked as an image when its name appears in the item's image list.
                     case SPFieldType.Attachments:
                      if (objListItem != null && SharePointListExtensions.IsDocumentLibrary(objListItem.ParentList))
                      {
                        break;
                      }
                      if (Owner.ItemId <= 0)
                      {
                        if (!itemProperties.ContainsKey(name))
                        {
                          itemProperties.Add(name, field.DefaultValue);
                        }
                        break;
                      }
                      // The image list is stored as one property joined by "|~|"; empty pieces are
                      // dropped.
                      string[] strings1 = ListItemExtensions.GetItemProperty(objListItem, BoardExtensions.ImageLibraryName).Split(new string[1] { "|~|" }, StringSplitOptions.RemoveEmptyEntries);
                      var attachs = objListItem.Attachments.Cast<string>().Select(a =>
                        new AttachData
                        {
                          name = a,
                          url = StringExtensions.ToPathAndQuery(objListItem.Attachments.UrlPrefix) + StringExtensions.EscapeUrlSpecialChars(a),
                          isImage = strings1.Contains(a)
                        }
                      ).ToList();
                      itemProperties.Add(name, attachs);
                      break;

                     // Multi-choice values are stored as ";#A;#B;#", which splits to ["A","B"]
                     // because empty entries are removed.
                     case SPFieldType.MultiChoice:
                      if (objListItem == null)
                      {
                        if (!itemProperties.ContainsKey(name))
                        {
                          itemProperties.Add(name, field.DefaultValue);
                        }
                        break;
                      }
                      itemProperties.Add(name, (objListItem[field.InternalName] ?? "").ToString().Split(new string[1] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
                      break;

                     // For a new item, the parent lookup is prefilled with the parent task id when
                     // subtasks are on. Other lookups get their default value.
                     case SPFieldType.Lookup:
                      if (objListItem == null)
                      {
                        if (!itemProperties.ContainsKey(name))
                        {
                          if (fieldName == Owner.Config.Parentlookup && Owner.Config.UseSubtasks && parentTask != 0)
                          {
                            itemProperties.Add(name, new LookupValue() { id = parentTask.ToString(), name = parentTask.ToString(), listId = list.ID.ToString() });
                          }
                          else
                          {
                            itemProperties.Add(name, field.DefaultValue);
                          }
                        }
                        break;
                      }
                      if (((SPFieldLookup)field).AllowMultipleValues)
                      {
                        var lookups = new List<LookupValue>();
                        // Multi-value lookups are stored as "1;#Alpha;#2;#Beta", which splits to
                        // ["1","Alpha","2","Beta"] and is read as id/name pairs. An empty value
                        // gives one entry and no pairs.
                        string[] lookupValuesSts = ((objListItem[field.InternalName] == null) ? "" : objListItem[field.InternalName])
                          .ToString().Split(new string[1] { ";#" }, StringSplitOptions.None);
                        // The loop stops at Length - 1, so a trailing unpaired element is ignored.
                        for (int i = 0; i < lookupValuesSts.Length - 1; i += 2)
                        {
                          lookups.Add(new LookupValue
                          {
                            id = lookupValuesSts[i],
                            name = lookupValuesSts[i + 1]
                          });
                        }
                        itemProperties.Add(name, lookups);
                      }
                      else if (string.IsNullOrEmpty(objListItem[field.InternalName] as string))
                      {
                        itemProperties.Add(name, null);
                      }
                      else
                      {
                        // A single lookup "3;#Gamma" gives id "3", the text before the first ';',
                        // and name "Gamma", the text after the last '#'.
                        itemProperties.Add(name, new LookupValue()
                        {
                          id = objListItem[field.InternalName].ToString().Split(';').First(),
                          name = objListItem[field.InternalName].ToString().Split('#').Last()
                        });
                      }
                      break;

                     // For a new subtask whose swimlane field is this user field, the parent row
                     // is resolved as a user and sent as a one-element list.
                     case SPFieldType.User:
                      if (objListItem == null)
                      {
                        if (!itemProperties.ContainsKey(name))
                        {
                          if (Owner.Config.UseSubtasks && parentTask != 0 && !String.IsNullOrWhiteSpace(parentRow) && Owner.Config.Swimlanes != null && Owner.Config.Swimlanes.Field != null && fieldName == Owner.Config.Swimlanes.Field.InternalName)
                          {
                            try
                            {
                              // If EnsureUser throws, the exception is swallowed and no entry is
                              // added for this field.
                              SPUser parentUser = web.EnsureUser(parentRow);
                              List<UserData> parentList = new List<UserData>() { new UserData(parentUser, ImageFormat, web) };
                              itemProperties.Add(name, parentList);
                            }
                            catch (Exception)
                            {
                            }
                          }
                          else
                          {
                            itemProperties.Add(name, field.DefaultValue);
                          }
                        }
                        break;
                      }
                      // Existing items send every user in the field, each converted with the image
                      // format read earlier.
                      var users = new List<UserData>();
                      foreach (SPUser user in ListItemExtensions.GetUserFieldUsers(objListItem,
                        field.InternalName))
                      {
                        users.Add(new UserData(user, ImageFormat, web));
                      }

                      itemProperties.Add(name, users);
                      break;

                     case SPFieldType.DateTime:
                      if (objListItem == null)
                      {
                        if (!itemProperties.ContainsKey(name))
                        {
                          itemProperties.Add(name, field.DefaultValue);
                        }
                        break;
                      }
                      // A set date is sent as ISO text; an unset one is sent as null.
                      if (objListItem[field.InternalName] != null)
                      {
                        itemProperties.Add(name, ListItemExtensions.GetIsoDateText(objListItem, field.InternalName));
                      }
                      else
                      {
                        itemProperties.Add(name, null);
                      }
                      break;

                     case SPFieldType.URL:
                      if (objListItem == null)
                      {
                        if (!itemProperties.ContainsKey(name))
                        {
                          itemProperties.Add(name, field.DefaultValue);
                        }
                        break;
                      }
                      // URL values are stored as "target, label"; the part before the first comma
                      // becomes url and the part after the last comma becomes description. A null
                      // value is replaced by "," so both come out empty.
                      string url = (objListItem[field.InternalName] ?? ",").ToString();
                      itemProperties.Add(name, new URLData()
                      {
                        url = url.Split(',').First(),
                        description = url.Split(',').Last()
                      });
                      break;

                     // Fields with type Invalid are checked for lookup-like and taxonomy kinds.
                     // Any other Invalid field adds nothing.
                     case SPFieldType.Invalid:
                      if (FieldHelper.IsLookupLikeField(field))
                      {
                        if (objListItem == null)
                        {
                          if (!itemProperties.ContainsKey(name))
                          {
                            itemProperties.Add(name, field.DefaultValue);
                          }
                          break;
                        }

                        // For a lookup-like field the raw stored string is used as both id and
                        // name.
                        if (!string.IsNullOrEmpty(objListItem[field.InternalName] as string))
                        {
                          itemProperties.Add(name, new LookupValue()
                          {
                            id =
                              ((objListItem[field.InternalName] == null)
                                ? "0"
                                : objListItem[field.InternalName]).ToString(),
                            name = objListItem[field.InternalName].ToString(),
                          });
                        }
                        else
                        {
                          itemProperties.Add(name, null);
                        }
                      }
                      else if (FieldHelper.IsTaxonomyField(field))
                      {
                        TaxonomyField tagField = field as TaxonomyField;

                        if (objListItem == null)
                        {
                          if (!itemProperties.ContainsKey(name))
                          {
                            // New items get the taxonomy field's default from TaxonomyUtils rather
                            // than field.DefaultValue.
                            itemProperties.Add(name, TaxonomyUtils.GetDefaultValue(tagField));
                          }
                          break;
                        }

                        itemProperties.Add(name, TaxonomyUtils.GetTaxonomyValue(objListItem, tagField));
                      }
                      break;

                     case SPFieldType.Note:
                      if (objListItem == null)
                      {
                        if (!itemProperties.ContainsKey(name))
                        {
                          // New items get an empty string for notes instead of the field default.
                          itemProperties.Add(name, "");
                        }
                        break;
                      }
                      // For existing items, the configured comments field is left out of the map
                      // entirely; continue moves to the next requested field, since comments are
                      // read through GetComments.
                      if (!string.IsNullOrWhiteSpace(Owner.Config.CommentsFieldName) && field.InternalName == Owner.Config.CommentsFieldName)
                      {
                        continue;
                      }

                      // Image sources inside note HTML are restored before the text is sent, as is
                      // done for comments.
                      itemProperties.Add(name, StringExtensions.RestoreImageSrc((objListItem[field.InternalName] == null) ? "" : objListItem[field.InternalName].ToString()));
                      break;

                     default:
                      if (objListItem == null)
                      {
                        if (!itemProperties.ContainsKey(name))
                        {
                          // A new subtask inherits its parent's swimlane row and column as plain
                          // values when those fields are requested and the parent values are
                          // given.
                          if (Owner.Config.UseSubtasks && parentTask != 0)
                          {
                            if (!string.IsNullOrWhiteSpace(parentRow) && Owner.Config.Swimlanes != null && Owner.Config.Swimlanes.Field != null && fieldName == Owner.Config.Swimlanes.Field.InternalName)
                            {
                              itemProperties.Add(name, parentRow);
                            }
                            else if (!string.IsNullOrWhiteSpace(parentColumn) && fieldName == Owner.Config.ColumnFieldName)
                            {
                              itemProperties.Add(name, parentColumn);
                            }
                            else
                            {
                              itemProperties.Add(name, field.DefaultValue);
                            }
                          }
                          else
                          {
                            itemProperties.Add(name, field.DefaultValue);
                          }
                        }
                        break;
                      }
                      // Any other type is sent as the raw value stored on the item.
                      itemProperties.Add(name, objListItem[field.InternalName]);
                      break;
                    }
                  }
                }
                else if (fieldName == BoardExtensions.LogoImageField)
                {
                  Owner.TraceLog.Append("is logoImg; ");
                  if (objListItem == null || !SharePointListExtensions.IsDocumentLibrary(objListItem.ParentList))
                  {
                    // A new or negative id gets an empty placeholder under the key "name|Images".
                    // An existing item gets its attachments whose file name equals the logo name.
                    if (itemId == 0 || Owner.ItemId < 0)
                    {
                      if (!itemProperties.ContainsKey(fieldName + "|Images"))
                      {
                        itemProperties.Add(fieldName + "|Images", "");
                      }
                    }
                    else
                    {
                      if (!itemProperties.ContainsKey(fieldName))
                      itemProperties.Add(fieldName, objListItem.Attachments.Cast<string>().Where(a => a == BoardExtensions.LogoImageField)
                          .Select(a =>
                              new AttachData
                              {
                                name = a,
                                url = objListItem.Attachments.UrlPrefix + StringExtensions.EscapeUrlSpecialChars(a)
                              })
                          .ToList());
                    }
                  }
                }

              }
              Owner.TraceLog.Append("Finishing");
              Output = SerializeHelper.JSSerialize<Dictionary<string, object>>(itemProperties);
              web.AllowUnsafeUpdates = false;
              break;
            }
            case LicenseStep.GetBoardActivity:
              // Board activity collects changes from every source list in the configuration,
              // filtered by date range, version limit and excluded users, newest first.
              var startDate = Owner.GetStartDate();
              var endDate = Owner.GetEndDate();
              var versionLimit = Owner.GetVersionLimit();
              var excludedUsers = Owner.GetExcludedUsers();
              var activities = new List<HistoryItem>();
              var activityFieldNames = Owner.Config.GetRequiredFieldNames().Except(Constants.ReservedFieldNames).ToArray();

              Owner.Config.Source.Lists.ForEach(l =>
              {
                // Each source list may live in a different web, opened from Owner.Site by the
                // list's URL and disposed after use.
                using (var kanbanWeb = Owner.Site.OpenWeb(l.URL))
                {
                  // Lists in webs where the current user lacks Open permission are skipped without
                  // error.
                  if (kanbanWeb.DoesUserHavePermissions(SPBasePermissions.Open))
                  {
                    Owner.TraceLog.Append("User Have Permissions;");
                    var sourceList = kanbanWeb.TryGetList(new Guid(l.ListID));
                    if (sourceList != null)
                    {
                      var listFields = new SPServices(spSite, kanbanWeb, Owner.TraceLog, Owner.Config).GetFields(kanbanWeb, new Guid(l.ListID), null);
                      SPListItemCollectionPosition position = null;
                      // Items are read in pages of 100. The position returned with each page is
                      // fed into the next query, and the loop ends when SharePoint returns no
                      // further position.
                      SPQuery query = new SPQuery() { RowLimit = 100 };
                      do
                      {
                        query.ListItemCollectionPosition = position;
                        SPListItemCollection spItems = sourceList.GetItems(query);
                        position = spItems.ListItemCollectionPosition;
                        foreach (SPListItem item in spItems)
                        {
                          Dictionary<string, string> valuesLastVersion = new Dictionary<string, string>();
                          Dictionary<string, string> valuesVersions = new Dictionary<string, string>();

                          // Versions are walked oldest first, so each one is compared with the
                          // previous version of the same item. valuesLastVersion starts empty for
                          // every item.
                          foreach (SPListItemVersion v in item.Versions.Cast<SPListItemVersion>().OrderBy(ver => ver.Created))
                          {
                            List<string> internalNames = new List<string>();
                            foreach (SPField field in v.Fields)
                            {
                              internalNames.Add(field.InternalName);
                            }
                            valuesVersions = ListItemExtensions.GetVersionFieldValues(v, internalNames);
                            //1.0 Versions always empty because registers were created before this versioning, for this reason the created date 
                            //and modified date are the same.
                            if (v.VersionLabel == "1.0")
                            {
                              // Version 1.0 reports Created as its Modified time, so the first
                              // change is dated by the item's creation.
                              valuesVersions["Modified"] = valuesVersions["Created"];
                            }
                            Dictionary<string, string> fieldsModify = Owner.GetChangedValues(valuesLastVersion, valuesVersions, activityFieldNames, listFields);
                            // DateTime.Parse uses the current culture, so Modified must be text
                            // that the culture can read.
                            var modifiedTimeZone = DateTime.Parse(valuesVersions["Modified"]);
                            string modifiedHours = ListItemExtensions.GetVersionDateText(v, v.VersionLabel == "1.0" ? "Created" : "Modified", true);
                            if (fieldsModify.Keys.Any())
                            {
                              // Editor is stored as "12;#Editor"; splitting on the characters ';'
                              // and '#' and taking the first piece gives the user id 12.
                              int editorId = int.Parse(((string)v["Editor"]).ToString().Split(";#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0]);
                              if (Owner.IsActivityVisible(startDate, endDate, versionLimit, modifiedTimeZone, excludedUsers, editorId, fieldsModify))
                              {
                                Dictionary<string, string> cleanFieldsModify = new Dictionary<string, string>();
                                foreach (var key in fieldsModify.Keys)
                                {
                                  // Each changed key must match a field name returned by
                                  // GetFields; First throws if no field has that name.
                                  cleanFieldsModify[listFields.First(f => f.name == key).name] = fieldsModify[key];
                                }

                                activities.Add(new HistoryItem()
                                {
                                  VersionId = v.VersionId,
                                  VersionLabel = v.VersionLabel,
                                  IsCurrentVersion = v.IsCurrentVersion,
                                  ChangeValues = cleanFieldsModify,
                                  CreatedDate = modifiedTimeZone,
                                  Title = Owner.GetItemTitle(item, Guid.Parse(l.ListID)),
                                  CreatedBy = valuesVersions["Editor"],
                                  Created = valuesVersions["Modified"],
                                  CreatedHours = modifiedHours,
                                  itemId = item.ID,
                                  UniqueID = l.ListID + "#" + Convert.ToString(item.ID),
                                });
                              }
                            }

                            // The values of this version become the baseline for the item's next
                            // version.
                            valuesLastVersion = ListItemExtensions.GetVersionFieldValues(v, internalNames);
                          }
                        }
                      } while (position != null);
                    }
                  }
                }
              });

              // Activities from all lists are merged and sorted by modification time, newest
              // first, before serialization.
              Output = SerializeHelper.JSSerialize(activities.OrderByDescending(v => v.CreatedDate).ToList());
              break;
          }
        }
      }
    }
  }
}
