/*
 * Stores, for each event receiver ID, a list of WebPartInfo serialized as JSON in one item of a
 * hidden generic list on the site's root web. Construction runs Init, which creates the list if it
 * is missing, adds the two fields, hides the list and saves only when something changed. Reads and
 * writes find the item with a CAML query on the ID field and use only the first match. Dispose
 * closes the site only when this object opened it.
 */
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;

internal class WebPartListStore : System.IDisposable
{
    private const string EVENT_RECEIVERS_LIST_URL = "PriradorKanbanEventReceiversList";
    private const string EVENT_RECEIVERS_LIST_TITLE = "Prirador Kanban Event Receivers List";

    private readonly SPSite _site;
    private readonly bool _externalSite;

    private readonly FieldInfo _eventReceiverId =
        new FieldInfo("Event Receiver ID", "EventReceiverID", SPFieldType.Text.ToString());
    private readonly FieldInfo _webParts =
        new FieldInfo("WebParts", "WebParts", SPFieldType.Note.ToString());

    internal WebPartListStore(SPSite site)
    {
        Guard.ThrowIfNull(site, "Site");

        _site = site;
        Init();
    }

    /// <summary>
    /// The site is created inside the elevated block, so later calls made through it keep the
    /// elevated identity; this instance owns the site and disposes it.
    /// </summary>
    internal WebPartListStore(System.Guid siteId)
    {
        SPSite site = null;
        SPSecurity.RunWithElevatedPrivileges(delegate ()
        {
            site = new SPSite(siteId);
        });
        _site = site;

        _externalSite = true;
        Init();
    }

    internal System.Collections.Generic.List<WebPartInfo> GetWebParts(System.Guid eventReceiverId)
    {
        // The Guid is stored and queried in its default string form, so both overloads reach the
        // same item.
        return GetWebParts(eventReceiverId.ToString());
    }
    internal System.Collections.Generic.List<WebPartInfo> GetWebParts(string eventReceiverID)
    {
        Guard.ThrowIfNullOrEmpty(eventReceiverID, "eventReceiverID");
        System.Collections.Generic.List<WebPartInfo> result = new System.Collections.Generic.List<WebPartInfo>();

        SPListItemCollection items = GetItems(eventReceiverID);
        // No item, or an item with an empty WebParts field, gives an empty list; JSON that fails
        // to parse gives null, because Deserialize returns default on failure.
        if (items.Count > 0)
        {
            SPListItem item = items[0];
            string relatedWebPartsJSON = item[_webParts.InternalName] != null ? item[_webParts.InternalName].ToString() : string.Empty;
            if (!string.IsNullOrEmpty(relatedWebPartsJSON))
            {
                result = SerializeHelper.Deserialize<System.Collections.Generic.List<WebPartInfo>>(relatedWebPartsJSON);
            }
        }
        return result;
    }

    internal void SaveWebParts(System.Guid eventReceiverId,
        System.Collections.Generic.List<WebPartInfo> relatedWebParts)
    {
        SaveWebParts(eventReceiverId.ToString(), relatedWebParts);
    }
    internal void SaveWebParts(string eventReceiverID,
        System.Collections.Generic.List<WebPartInfo> relatedWebParts)
    {
        Guard.ThrowIfNullOrEmpty(eventReceiverID, "eventReceiverID");
        // The query runs before the unsafe-updates block, and only the first matching item is
        // overwritten; with no match, a new item is added that carries both the ID and the JSON.
        SPListItemCollection items = GetItems(eventReceiverID);
        SPWeb web = _site.RootWeb;
        SPWebExtensions.RunWithUnsafeUpdates(web, () =>
        {
            if (items.Count == 0)
            {
                SPListItem newItem = GetList(web).AddItem();
                newItem[_eventReceiverId.InternalName] = eventReceiverID;
                newItem[_webParts.InternalName] = SerializeHelper.Serialize(relatedWebParts);
                newItem.Update();
            }
            else
            {
                SPListItem itemToUpdate = items[0];
                itemToUpdate[_webParts.InternalName] = SerializeHelper.Serialize(relatedWebParts);
                itemToUpdate.Update();
            }
        });
    }


    internal void DeleteList()
    {
        SPWeb web = _site.RootWeb;
        SPWebExtensions.RunWithUnsafeUpdates(web, () =>
        {
            var list = GetList(web);
            // GetList returns null when the list is absent, so a second delete does nothing.
            if (list != null)
            {
                list.Delete();
            }
        });

    }
    private SPListItemCollection GetItems(string eventReceiverId)
    {
        string caml = CAML.Where(
                        CAML.Eq(
                            CAML.FieldValue(_eventReceiverId.InternalName, _eventReceiverId.Type, eventReceiverId, "")
                            )
                        );
        SPQuery query = new SPQuery();
        query.Query = caml;
        // Up to 5000 matches come back, but callers read only items[0].
        query.RowLimit = 5000;

        return GetList(_site.RootWeb).GetItems(query);
    }

    private void Init()
    {
        SPWeb web = _site.RootWeb;
        SPWebExtensions.RunWithUnsafeUpdates(web, () =>
        {
            var list = GetList(web);
            bool applyUpdate = false;
            if (list == null)
            {
                // The URL name is passed to Add so the list lives under
                // /Lists/PriradorKanbanEventReceiversList. The display title is set afterwards.
                System.Guid listID = web.Lists.Add(EVENT_RECEIVERS_LIST_URL, string.Empty, SPListTemplateType.GenericList);
                list = web.Lists[listID];
                list.Title = EVENT_RECEIVERS_LIST_TITLE;
                applyUpdate = true;
            }

            if (AddFields(list))
            {
                applyUpdate = true;
            }

            // Hidden is enforced on every construction, which also covers a list created earlier
            // or made visible since.
            if (!list.Hidden)
            {
                list.Hidden = true;
                applyUpdate = true;
            }

            // One Update covers creation, new fields and the hidden flag; when nothing changed,
            // the list is not saved.
            if (applyUpdate)
            {
                list.Update();
            }
        });
    }

    private bool AddFields(SPList list)
    {
        // Returns true if either field had to be added, which tells Init to save the list.
        bool result = false;
        if (!list.Fields.ContainsField(_eventReceiverId.InternalName))
        {
            list.Fields.AddFieldAsXml(_eventReceiverId.BuildFieldXml(true), true, SPAddFieldOptions.AddFieldInternalNameHint);
            result = true;
        }
        if (!list.Fields.ContainsField(_webParts.InternalName))
        {
            list.Fields.AddFieldAsXml(_webParts.BuildFieldXml(true), true, SPAddFieldOptions.AddFieldInternalNameHint);
            result = true;
        }
        return result;
    }
    private SPList GetList(SPWeb web)
    {
        try
        {
            // Example: for web "/sites/a" the result is
            // "/sites/a/Lists/PriradorKanbanEventReceiversList".
            string url = $"/Lists/{EVENT_RECEIVERS_LIST_URL}";
            // For the root web, whose ServerRelativeUrl is "/", the prefix is skipped to avoid a
            // double slash, giving "/Lists/PriradorKanbanEventReceiversList".
            if (web.ServerRelativeUrl != "/")
            {
                url = $"{web.ServerRelativeUrl}{url}";
            }
            return web.GetList(url);
        }
        catch (System.IO.FileNotFoundException)
        {
            // A missing list surfaces as FileNotFoundException and is mapped to null, which Init
            // and DeleteList test for.
            return null;
        }
    }

    public void Dispose()
    {
        // A site passed to the SPSite constructor stays with the caller and is not disposed here.
        if (_externalSite)
        {
            _site.Dispose();
        }
    }


}
