using System.Linq;
using System.Runtime.Serialization;

using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Request
{
    /// <summary>
    /// Request model for adding or removing a folder from list
    /// </summary>
    [DataContract]
    public class AddRemoveFolderReuqestModel :IRequestData
    {
        /// <summary>
        /// Specifies the invoked method - create or remove folder
        /// </summary>
        [DataMember(Name = "method")]
        public AddRemoveMethodType Method { get; set; }

        /// <summary>
        /// Target site url
        /// </summary>
        [DataMember(Name = "site_url")]
        public string SiteURL { get; set; }

        /// <summary>
        /// Target list url
        /// </summary>
        [DataMember(Name = "target_list")]
        public string TargetList { get; set; }

        /// <summary>
        /// Specifies the target folder path
        /// </summary>
        [DataMember(Name = "folder_path")]
        public string FolderPath { get; set; }

        /// <summary>
        /// Model validation
        /// </summary>
        public void Validate()
        {
            // All three values are required here. The create-item model is different, because an
            // empty folder path there means the list root. Method is not checked.
            Validation.NotNullOrEmpty(SiteURL, "SiteUrls");
            Validation.NotNullOrEmpty(TargetList, "TargeList");
            Validation.NotNullOrEmpty(FolderPath, "FolderPath");

            // Values are cleaned only after they pass the required checks.
            SiteURL = Validation.ClearString(SiteURL);
            FolderPath = Validation.ClearString(FolderPath);
            TargetList = Validation.ClearString(TargetList);
        }
    }
}
