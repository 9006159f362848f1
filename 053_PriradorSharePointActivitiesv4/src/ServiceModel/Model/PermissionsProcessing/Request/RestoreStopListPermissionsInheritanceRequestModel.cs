/*
 * List-level counterpart of the list item inheritance payload. Validate requires List, reported as
 * "list", and passes SiteUrl unchecked through ClearString.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Request
{
    [DataContract]
    public class RestoreStopListPermissionsInheritanceRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }
        [DataMember]
        public string List { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(List, "list");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
