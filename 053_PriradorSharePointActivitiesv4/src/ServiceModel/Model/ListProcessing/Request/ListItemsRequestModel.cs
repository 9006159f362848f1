/*
 * Carries a list-items request: one or more site URLs packed into one semicolon-delimited string,
 * a target list, an optional CAML query and an optional folder path. Validate checks the required
 * strings and passes each through ClearString, and GetSiteURLsAsList then turns the site string
 * into separate trimmed URLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Request
{
    /// <summary>
    /// Request model for requesting the list items
    /// </summary>
    [DataContract]
    public class ListItemsRequestModel : IRequestData
    {
        /// <summary>
        /// Target site urls delimited by the character ";"
        /// </summary>
        [DataMember(Name = "site_urls")]
        public string SiteURLs{ get; set; }

        /// <summary>
        /// Target list
        /// </summary>
        [DataMember(Name = "target_list")]
        public string TargetList { get; set; }

        /// <summary>
        /// CAML query
        /// </summary>
        [DataMember(Name = "caml_query")]
        public string CamlQuery { get; set; }

        /// <summary>
        /// Target folder path
        /// </summary>
        [DataMember(Name = "folder_path")]
        public string FolderPath { get; set; }

        internal List<string> GetSiteURLsAsList()
        {
            // Splitting a null SiteURLs throws, so a null must be excluded before this call.
            // Example: "a; b;;c " gives "a", " b", "c " once empty pieces are dropped.
            string[] s = SiteURLs.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Reached when nothing but semicolons was given, e.g. ";;;".
            if (s.Length == 0)
                throw new ArgumentException("Site urls must be delimited by semicolon");
            // Trimming turns " b" into "b" and "c " into "c"; a whitespace-only piece is not
            // dropped and becomes an empty string.
            List<string> l = s.Select(s1 => s1.Trim()).ToList();
            return l;
        }

        /// <summary>
        /// Model validation
        /// </summary>
        public void Validate()
        {
            // The presence checks run before ClearString, so they see the raw values.
            Validation.NotNullOrEmpty(SiteURLs, "SiteUrls");
            Validation.NotNullOrEmpty(TargetList, "TargeList");


            SiteURLs = Validation.ClearString(SiteURLs);
            TargetList = Validation.ClearString(TargetList);
            CamlQuery = Validation.ClearString(CamlQuery);
            FolderPath = Validation.ClearString(FolderPath);
        }
    }
}
