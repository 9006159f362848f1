/*
 * Keeps, for each event receiver definition, a list of WebPartInfo records in the site's
 * WebPartListStore, keyed by the receiver's Id. RegisterWebPart also moves any list still held in
 * the receiver's Data string into that store and then clears Data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Helpers;

/// <summary>
/// Event receiver helper methods
/// </summary>
internal class WebPartLocator
{
    #region Members methods

    internal static void RegisterWebPart(SPWeb web, SPEventReceiverDefinition receiverDefinition, string webPartID, string pageURL, string webURL)
    {
        #region Params validation

        Guard.ThrowIfNull(receiverDefinition, "Receiver");
        Guard.ThrowIfNullOrEmpty(webPartID, "webPartID");
        Guard.ThrowIfNullOrEmpty(pageURL, "pageURL");

        #endregion

        List<WebPartInfo> webPartInfos = new List<WebPartInfo>();
        WebPartListStore helper = new WebPartListStore(web.Site);

        // Non-empty Data holds a serialized list from earlier registrations; it is copied into the
        // store and cleared, so this branch runs at most once per receiver. If deserializing fails
        // the error is only traced and the list starts empty; if saving fails the deserialized
        // list is kept; either way Data is still cleared.
        if (!string.IsNullOrEmpty(receiverDefinition.Data))
        {
            try
            {
                webPartInfos = SerializeHelper.Deserialize<List<WebPartInfo>>(receiverDefinition.Data);
                helper.SaveWebParts(receiverDefinition.Id, webPartInfos);
            }
            catch (Exception ex)
            {
                TraceProvider.WriteTrace(ex);
            }
            receiverDefinition.Data = string.Empty;
            receiverDefinition.Update();
        }
        else
        {
            webPartInfos = helper.GetWebParts(receiverDefinition.Id);
        }

        // IDs are compared exactly; an ID already present leaves the stored entry and its URLs
        // unchanged, and nothing is saved.
        if (webPartInfos.FirstOrDefault(webPartInfo => webPartID == webPartInfo.ID) == null)
        {
            webPartInfos.Add(new WebPartInfo(webPartID, pageURL, webURL));
            helper.SaveWebParts(receiverDefinition.Id, webPartInfos);
        }
    }

    internal static List<WebPartInfo> GetWebPartInfos(SPWeb web, Guid receiverDefinitionID)
    {
        WebPartListStore helper = new WebPartListStore(web.Site);
        return helper.GetWebParts(receiverDefinitionID);
    }

    /// <summary>
    /// Overwrites the receiver's stored list with the given one, without merging.
    /// </summary>
    internal static void SaveWebPartInfos(SPWeb web, SPEventReceiverDefinition receiverDefinition, List<WebPartInfo> webPartInfos)
    {
        #region Params validation

        Guard.ThrowIfNull(receiverDefinition, "Receiver");

        #endregion
        WebPartListStore helper = new WebPartListStore(web.Site);
        helper.SaveWebParts(receiverDefinition.Id, webPartInfos);

    }

    #endregion
}
