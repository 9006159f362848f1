/*
 * Site-level inheritance payload whose only member is SiteUrl. Validate makes no required check
 * and only rewrites SiteUrl with ClearString.
 */
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Request
{
    [DataContract]
    public class RestoreStopSitePermissionsInheritanceRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }
        
        public void Validate()
        {
            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
