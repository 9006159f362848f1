/*
 * Request for deleting a site, whose only DataMember is SiteUrl. Validate runs no check and just
 * replaces SiteUrl with its ClearString result.
 */
#region

using Prirador.SharePoint.Activities.v4.Helper;
using System.Runtime.Serialization;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [DataContract]
    public class DeleteSiteRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        public void Validate()
        {
            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
