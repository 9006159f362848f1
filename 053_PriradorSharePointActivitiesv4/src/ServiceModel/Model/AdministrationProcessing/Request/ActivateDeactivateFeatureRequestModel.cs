/*
 * Request for turning a feature on or off at a site, carried by DataContractSerializer through its
 * three DataMember properties. Validate checks FeatureId and then replaces SiteUrl with the
 * ClearString result.
 */
#region

using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [DataContract]
    public class ActivateDeactivateFeatureRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string FeatureId { get; set; }

        [DataMember]
        public bool Force { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(FeatureId, "FeatureId");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
