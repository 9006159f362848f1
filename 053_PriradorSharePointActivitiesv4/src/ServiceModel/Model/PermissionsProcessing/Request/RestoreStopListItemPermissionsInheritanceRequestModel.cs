/*
 * Request payload identifying one list item whose permission inheritance is restored or stopped.
 * Validate checks List and ListItemId, reporting them under the lower-case names "list" and
 * "listItemId", and cleans only SiteUrl.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Request
{
    [DataContract]
    public class RestoreStopListItemPermissionsInheritanceRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }
        [DataMember]
        public string List { get; set; }
        /// <summary>
        /// Stays 0 when the payload omits it, and NotLessZero then sees that 0.
        /// </summary>
        [DataMember]
        public int ListItemId { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(List, "list");
            Validation.NotLessZero(ListItemId, "listItemId");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
