/*
 * Installs, finds and removes four named synchronous item event receivers on a SharePoint list,
 * all bound to ItemEventReceiver in the running assembly, and records through WebPartLocator which
 * web parts rely on them. Each constructor picks the web and list and forces AllowUnsafeUpdates on
 * after saving its old value; Dispose writes that value back, so an instance belongs in a using
 * block. EnsureReceivers has to run before AddWebPart or UpdateWebPartInfos, because those look
 * receivers up by name and hand the result to WebPartLocator, which throws on a null definition.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.EventReceiver;
using Prirador.KanbanTaskManager.Helpers;

/// <summary>
/// Event receivers manager
/// </summary>
internal class ListEventReceiverWriter : IDisposable
{
    #region Constants

    /// <summary>
    /// These names are the only lookup keys: install checks, removal and web part registration all
    /// find receivers by name, so renaming one makes existing lists get a second receiver under the
    /// new name.
    /// </summary>
    private const string _ItemReceiver = "PriradorKanbanEventReceiver";

    private const string _ItemAddedReceiver = "PriradorKanbanEventReceiverItemAdded";

    private const string _ItemDeletedReceiver = "PriradorKanbanEventReceiverItemDeleted";

    private const string _ItemDeletingReceiver = "PriradorKanbanEventReceiverItemDeleting";

    #endregion

    #region Members

    private SPWeb _web;

    private SPSite _site;

    private SPList _list;

    private string _pageURL;

    /// <summary>
    /// AllowUnsafeUpdates as it was before the constructor forced it to true; Dispose puts it back.
    /// </summary>
    private bool _cachedAllowUnsafeUpdates;

    /// <summary>
    /// Set only by the URL-based constructor, which opens its own SPSite and SPWeb; Dispose frees
    /// those objects only when this is true.
    /// </summary>
    private bool _disposeWebAndList;

    #endregion

    #region .ctor

    /// <summary>
    /// Opens the current request's site under elevated privileges, so the objects keep the elevated
    /// account's rights after the delegate returns, then opens webURL in it and finds the list by
    /// listID, which must parse as a GUID. pageURL is kept and later given to WebPartLocator as the
    /// web URL of each registered web part.
    /// </summary>
    internal ListEventReceiverWriter(string listID, string webURL, string pageURL)
    {
        Guard.ThrowIfNullOrEmpty(listID, "ListID");

        SPSecurity.RunWithElevatedPrivileges(delegate()
        {
            _site = new SPSite((SPContext.Current).Site.ID);
            _web = _site.OpenWeb(webURL);
            _pageURL = pageURL;
            _cachedAllowUnsafeUpdates = _web.AllowUnsafeUpdates;
            _web.AllowUnsafeUpdates = true;
            _list = _web.Lists[new Guid(listID)];
            _disposeWebAndList = true;
        });
    }

    /// <summary>
    /// Works on a caller-owned web; Dispose leaves it open and only restores its AllowUnsafeUpdates
    /// flag.
    /// </summary>
    internal ListEventReceiverWriter(SPWeb web, Guid listID)
    {
        Guard.ThrowIfNull(web, "SPWeb");
        Guard.ThrowIfNull(listID, "listID");
        _web = web;
        _list = _web.Lists[listID];
        _cachedAllowUnsafeUpdates = _web.AllowUnsafeUpdates;
        _web.AllowUnsafeUpdates = true;
    }

    /// <summary>
    /// Same as the Guid overload, but with the list already resolved by the caller.
    /// </summary>
    internal ListEventReceiverWriter(SPWeb web, SPList list)
    {
        Guard.ThrowIfNull(web, "SPWeb");
        Guard.ThrowIfNull(list, "SPList");
        _web = web;
        _list = list;
        _cachedAllowUnsafeUpdates = _web.AllowUnsafeUpdates;
        _web.AllowUnsafeUpdates = true;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Does nothing when all four receivers exist; otherwise InstallReceivers adds only the absent
    /// ones, so repeated calls create no duplicates.
    /// </summary>
    internal void EnsureReceivers()
    {
        if (!IsInstalled())
        {
            InstallReceivers();
        }
    }

    /// <summary>
    /// Adds the web part information to event receivers.
    /// </summary>
    /// <param name="webPartID">The web part ID.</param>
    /// <param name="pageURL">The page URL.</param>
    internal void AddWebPart(string webPartID, string pageURL)
    {
        #region Params validation

        Guard.ThrowIfNullOrEmpty(webPartID, "WebPartID");
        Guard.ThrowIfNullOrEmpty(pageURL, "PageURL");

        #endregion

        new WebPartInfo(webPartID, pageURL, _pageURL);

        // Each receiver keeps its own web part list, so the same web part is recorded under the
        // ItemUpdating, ItemAdded and ItemDeleted receivers; the ItemDeleting receiver gets no
        // record here.
        SPEventReceiverDefinition itemReceiver = SharePointListExtensions.GetEventReceiver(_list, _ItemReceiver);
        WebPartLocator.RegisterWebPart(_web, itemReceiver,
            webPartID, pageURL, _pageURL);

        SPEventReceiverDefinition itemAddedReceiver = SharePointListExtensions.GetEventReceiver(_list, _ItemAddedReceiver);
        WebPartLocator.RegisterWebPart(_web, itemAddedReceiver,
            webPartID, pageURL, _pageURL);

        SPEventReceiverDefinition itemDeletedReceiver = SharePointListExtensions.GetEventReceiver(_list, _ItemDeletedReceiver);
        WebPartLocator.RegisterWebPart(_web, itemDeletedReceiver,
            webPartID, pageURL, _pageURL);
    }

    /// <summary>
    /// Replaces the stored web part lists of the ItemUpdating and ItemAdded receivers with the
    /// given list; the ItemDeleted receiver's list is not touched.
    /// </summary>
    internal void UpdateWebPartInfos(List<WebPartInfo> webPartInfos)
    {
        Guard.ThrowIfNull(webPartInfos, "WebPartInfos");

        SPEventReceiverDefinition itemReceiver = SharePointListExtensions.GetEventReceiver(_list, _ItemReceiver);
        WebPartLocator.SaveWebPartInfos(_web, itemReceiver, webPartInfos);

        SPEventReceiverDefinition itemAddedReceiver = SharePointListExtensions.GetEventReceiver(_list, _ItemAddedReceiver);
        WebPartLocator.SaveWebPartInfos(_web, itemAddedReceiver, webPartInfos);
    }

    #region Private methods

    /// <summary>
    /// Checks each receiver on its own, adds just the missing ones, and calls _list.Update once at
    /// the end, only if something was added.
    /// </summary>
    private void InstallReceivers()
    {
        bool listUpdateIsNecessary = false;

        if (!IsKanbanItemReceiverInstalled())
        {
            InstallKanbanItemReceivers();
            listUpdateIsNecessary = true;
        }

        if (!IsKanbanItemAddedReceiverInstalled())
        {
            InstallKanbanItemAddedReceivers();
            listUpdateIsNecessary = true;
        }

        if (!IsKanbanItemDeletedReceiverInstalled())
        {
            InstallKanbanItemDeletedReceivers();
            listUpdateIsNecessary = true;
        }

        if (!IsKanbanItemDeletingReceiverInstalled())
        {
            InstallKanbanItemDeletingReceivers();
            listUpdateIsNecessary = true;
        }
        if (listUpdateIsNecessary)
        {
            _list.Update();
        }
    }

    /// <summary>
    /// Registers the ItemUpdating event under _ItemReceiver; the definition is saved by its own
    /// Update call, before the list-level Update in InstallReceivers.
    /// </summary>
    private void InstallKanbanItemReceivers()
    {
        string assemblyName = Assembly.GetExecutingAssembly().FullName;
        string className = typeof(ItemEventReceiver).FullName;
        SPEventReceiverDefinition receiverDefinition = _list.EventReceivers.Add();
        receiverDefinition.Assembly = assemblyName;
        receiverDefinition.Class = className;
        receiverDefinition.Type = SPEventReceiverType.ItemUpdating;
        receiverDefinition.Synchronization = SPEventReceiverSynchronization.Synchronous;
        receiverDefinition.Name = _ItemReceiver;
        receiverDefinition.Update();
    }

    /// <summary>
    /// Same as the ItemUpdating install but for ItemAdded; Synchronous makes this after-event run
    /// within the request that added the item instead of in the background.
    /// </summary>
    private void InstallKanbanItemAddedReceivers()
    {
        string assemblyName = Assembly.GetExecutingAssembly().FullName;
        string className = typeof(ItemEventReceiver).FullName;
        SPEventReceiverDefinition receiverDefinition = _list.EventReceivers.Add();
        receiverDefinition.Assembly = assemblyName;
        receiverDefinition.Class = className;
        receiverDefinition.Type = SPEventReceiverType.ItemAdded;
        receiverDefinition.Synchronization = SPEventReceiverSynchronization.Synchronous;
        receiverDefinition.Name = _ItemAddedReceiver;
        receiverDefinition.Update();
    }

    /// <summary>
    /// ItemDeleted counterpart, stored under _ItemDeletedReceiver and also run synchronously.
    /// </summary>
    private void InstallKanbanItemDeletedReceivers()
    {
        string assemblyName = Assembly.GetExecutingAssembly().FullName;
        string className = typeof(ItemEventReceiver).FullName;
        SPEventReceiverDefinition receiverDefinition = _list.EventReceivers.Add();
        receiverDefinition.Assembly = assemblyName;
        receiverDefinition.Class = className;
        receiverDefinition.Type = SPEventReceiverType.ItemDeleted;
        receiverDefinition.Synchronization = SPEventReceiverSynchronization.Synchronous;
        receiverDefinition.Name = _ItemDeletedReceiver;
        receiverDefinition.Update();
    }

    /// <summary>
    /// ItemDeleting counterpart, stored under _ItemDeletingReceiver.
    /// </summary>
    private void InstallKanbanItemDeletingReceivers()
    {
        string assemblyName = Assembly.GetExecutingAssembly().FullName;
        string className = typeof(ItemEventReceiver).FullName;
        SPEventReceiverDefinition receiverDefinition = _list.EventReceivers.Add();
        receiverDefinition.Assembly = assemblyName;
        receiverDefinition.Class = className;
        receiverDefinition.Type = SPEventReceiverType.ItemDeleting;
        receiverDefinition.Synchronization = SPEventReceiverSynchronization.Synchronous;
        receiverDefinition.Name = _ItemDeletingReceiver;
        receiverDefinition.Update();
    }

    /// <summary>
    /// True only when all four exist; &amp;&amp; stops at the first missing one.
    /// </summary>
    private bool IsInstalled()
    {
        return IsKanbanItemReceiverInstalled() && IsKanbanItemAddedReceiverInstalled() && IsKanbanItemDeletedReceiverInstalled() && IsKanbanItemDeletingReceiverInstalled();
    }

    /// <summary>
    /// A receiver counts as installed when one with this name exists, whatever its event type,
    /// assembly or class.
    /// </summary>
    private bool IsKanbanItemReceiverInstalled()
    {
        return SharePointListExtensions.GetEventReceiver(_list, _ItemReceiver) != null;
    }

    private bool IsKanbanItemAddedReceiverInstalled()
    {
        return SharePointListExtensions.GetEventReceiver(_list, _ItemAddedReceiver) != null;
    }

    private bool IsKanbanItemDeletedReceiverInstalled()
    {
        return SharePointListExtensions.GetEventReceiver(_list, _ItemDeletedReceiver) != null;
    }

    private bool IsKanbanItemDeletingReceiverInstalled()
    {
        return SharePointListExtensions.GetEventReceiver(_list, _ItemDeletingReceiver) != null;
    }

    #endregion

    /// <summary>
    /// Deletes whichever of the four are present and skips the rest, so the call can be repeated;
    /// each receiver is looked up once to check and again to delete, and no list Update follows.
    /// </summary>
    internal void RemoveReceivers()
    {
        if (IsKanbanItemReceiverInstalled())
            SharePointListExtensions.GetEventReceiver(_list, _ItemReceiver).Delete();

        if (IsKanbanItemAddedReceiverInstalled())
            SharePointListExtensions.GetEventReceiver(_list, _ItemAddedReceiver).Delete();

        if (IsKanbanItemDeletedReceiverInstalled())
            SharePointListExtensions.GetEventReceiver(_list, _ItemDeletedReceiver).Delete();

        if (IsKanbanItemDeletingReceiverInstalled())
            SharePointListExtensions.GetEventReceiver(_list, _ItemDeletingReceiver).Delete();
    }

    #endregion

    #region IDisposable Members

    /// <summary>
    /// Site and web are closed only when this instance opened them; a caller-supplied web stays
    /// open and gets its saved AllowUnsafeUpdates value back.
    /// </summary>
    public void Dispose()
    {
        if (_site != null && _disposeWebAndList)
        {
            _site.Dispose();
        }
        if (_web != null)
        {
            if (_disposeWebAndList)
            {
                _web.Dispose();
            }
            _web.AllowUnsafeUpdates = _cachedAllowUnsafeUpdates;
        }
    }

    #endregion
}
