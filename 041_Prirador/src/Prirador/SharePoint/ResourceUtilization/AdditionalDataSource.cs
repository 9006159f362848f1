/*
 * Serializable settings record for an extra SharePoint data source: a name, site URL, list and
 * view ids, view name, display/edit/new form URLs, a new-form schema and an integer task color.
 */
using System;


namespace Prirador.SharePoint.ResourceUtilization
{
    [Serializable]
    public class AdditionalDataSource
    {
        /// <summary>
        /// The constructor gives TaskColor a fixed default, so newly created instances never start
        /// with color 0.
        /// </summary>
        public AdditionalDataSource()
        {
            //set at initial moment
            this.TaskColor = 7973606;
        }
        public string Name { get; set; }
        public string SiteUrl { get; set; }
        public string ListId { get; set; }
        public string ViewId { get; set; }

        public string  ViewName { get; set; }

        public int TaskColor { get; set; }
        public string DispFormUrl { get; set; }
        public string EditFormUrl { get; set; }
        public string NewFormUrl { get; set; }
        public string NewFormSchema { get; set; }
    }
}
