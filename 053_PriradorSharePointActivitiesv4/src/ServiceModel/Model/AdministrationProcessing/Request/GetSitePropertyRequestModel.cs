/*
 * Request for reading one property of a site. Validate checks PropertyName and then replaces
 * SiteUrl with its ClearString result, and both properties are carried as DataMember values.
 */
#region

using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [DataContract]
    public class GetSitePropertyRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string PropertyName { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(PropertyName, "PropertyName");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
