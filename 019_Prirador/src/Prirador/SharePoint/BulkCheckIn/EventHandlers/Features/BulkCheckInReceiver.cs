/*
 * Feature receiver whose activated, deactivating, installed and uninstalling callbacks all have
 * empty bodies, so these feature events run no code of their own.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Web.Configuration;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.BulkCheckIn.UI.WebControls.WebParts;

namespace Prirador.SharePoint.BulkCheckIn.EventHandlers.Features
{
    /// <summary>
    /// The explicit GuidAttribute fixes this type's GUID instead of leaving it to be generated.
    /// </summary>
    [Guid("a375aab0-9133-4ad6-83e5-8f24b7fab775")]
    public class BulkCheckInReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
