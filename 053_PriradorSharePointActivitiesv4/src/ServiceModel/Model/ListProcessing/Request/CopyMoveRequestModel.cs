using System.Runtime.Serialization;

using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Request
{
    /// <summary>
    /// Request model for copy or move the fragment of the list
    /// </summary>
    [DataContract]
    public class CopyMoveRequestModel : IRequestData
    {
        /// <summary>
        /// Specifies the invoked method copy or move
        /// </summary>
        [DataMember(Name = "method")]
        public CopyMoveMethodType Method { get; set; }

        /// <summary>
        /// Source url of the moved/copied item
        /// </summary>
        [DataMember(Name = "source_url")]
        public string SourceURL { get; set; }

        /// <summary>
        /// Destination url of the moved/copied item
        /// </summary>
        [DataMember(Name = "destination_url")]
        public string DestinationURL { get; set; }

        /// <summary>
        /// Target site url
        /// </summary>
        [DataMember(Name = "site_url")]
        public string SiteURL { get; set; }

        /// <summary>
        /// Specifies if the target file overwrites if the destination url is the same
        /// </summary>
        [DataMember(Name = "overwrite")]
        public bool Overwrite { get; set; }

        /// <summary>
        /// Specifies onlt the content or not
        /// </summary>
        [DataMember(Name = "only_content")]
        public bool OnlyContent { get; set; }

        /// <summary>
        /// Model validation
        /// </summary>
        public void Validate()
        {
            // Only the three URLs are required. Overwrite and OnlyContent are false when the
            // request omits them, and Method is not checked.
            Validation.NotNullOrEmpty(SiteURL, "SiteURL");
            Validation.NotNullOrEmpty(SourceURL, "SourceURL");
            Validation.NotNullOrEmpty(DestinationURL, "DestinationURL");

            // Cleaned after the checks, so the required checks see the values as received.
            SiteURL = Validation.ClearString(SiteURL);
            SourceURL = Validation.ClearString(SourceURL);
            DestinationURL = Validation.ClearString(DestinationURL);
        }
    }
}
