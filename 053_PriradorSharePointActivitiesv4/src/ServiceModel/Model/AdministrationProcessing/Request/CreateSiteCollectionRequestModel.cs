/*
 * Request for creating a site collection, carried by DataContractSerializer through seven
 * DataMember properties. Validate checks SiteUrl, Title, Template and the primary admin, then
 * replaces only SiteCollectionUrl with its ClearString result. SiteUrl keeps the value it arrived
 * with.
 */
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [DataContract]
    public class CreateSiteCollectionRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Template { get; set; }

        [DataMember]
        public string SiteCollectionUrl { get; set; }

        [DataMember]
        public string PrimarySiteCollectionAdmin { get; set; }

        [DataMember]
        public string SecondarySiteCollectionAdmin { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(SiteUrl, "SiteUrl");
            Validation.NotNullOrEmpty(Title, "Title");
            Validation.NotNullOrEmpty(Template, "Template");
            Validation.NotNullOrEmpty(PrimarySiteCollectionAdmin, "PrimarySiteCollectionAdmin");

            // SiteCollectionUrl has no emptiness check, so a null or empty value reaches
            // ClearString as it is.
            SiteCollectionUrl = Validation.ClearString(SiteCollectionUrl);
        }
    }
}
