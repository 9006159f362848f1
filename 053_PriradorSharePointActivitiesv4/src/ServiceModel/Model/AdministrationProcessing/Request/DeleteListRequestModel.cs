/*
 * Request for deleting one list, named by ListIdOrTitle, which Validate checks before it replaces
 * SiteUrl with the ClearString result. DataContractSerializer carries both DataMember properties.
 */
#region

using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [DataContract]
    public class DeleteListRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string ListIdOrTitle { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(ListIdOrTitle, "ListIdOrTitle");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
