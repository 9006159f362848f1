/*
 * Carries a group name and a WorkflowProperties bag of values meant for that group. Validate
 * checks the name, passes the bag to NotNull, and then replaces SiteUrl with its ClearString
 * result.
 */
#region

using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    /// <summary>
    ///     Request model for UpdateGroupProperties operation
    /// </summary>
    [DataContract]
    public class UpdateGroupPropertiesRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string GroupName { get; set; }

        /// <summary>
        /// This uses the same key/value bag type that carries workflow input parameters in other
        /// requests.
        /// </summary>
        [DataMember]
        public WorkflowProperties GroupProperties { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(GroupName, "GroupName");
            Validation.NotNull(GroupProperties, "GroupProperties");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
