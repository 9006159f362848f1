/*
 * Describes a nested listing, from BoardList to webs to pages to web parts, as data contracts with
 * camelCase wire names, plus an error message at the top. Constructors create empty lists so code
 * building the tree can add to them at once.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Configuration
{
    [DataContract]
    public class BoardList
    {
        [DataMember(Name = "webs")]
        public List<WebRecord> Webs { get; set; }
        [DataMember(Name = "errorMsg")]
        public string ErrorMsg { get; set; }

        /// <summary>
        /// Data contract deserialization does not run constructors, so a payload without "webs"
        /// leaves Webs null; the same holds for Pages and Webparts.
        /// </summary>
        public BoardList()
        {
            Webs = new List<WebRecord>();
        }
    }

    [DataContract]
    public class WebRecord
    {
        [DataMember(Name = "webUrl")]
        public string WebUrl { get; set; }
        [DataMember(Name = "webFullUrl")]
        public string WebFullUrl { get; set; }
        [DataMember(Name = "webName")]
        public string WebName { get; set; }
        [DataMember(Name = "pages")]
        public List<PageRecord> Pages { get; set; }

        public WebRecord()
        {
            Pages = new List<PageRecord>();
        }
    }

    [DataContract]
    public class PageRecord
    {
        [DataMember(Name = "webparts")]
        public List<WebPartRecord> Webparts { get; set; }
        [DataMember(Name = "pageUrl")]
        public string PageUrl { get; set; }
        [DataMember(Name = "pageName")]
        public string PageName { get; set; }

        public PageRecord()
        {
            Webparts = new List<WebPartRecord>();
        }
    }

    [DataContract]
    public class WebPartRecord
    {
        [DataMember(Name = "id")]
        public string ID { get; set; }
        [DataMember(Name = "name")]
        public string Name { get; set; }
        /// <summary>
        /// The wire key keeps URL in capitals, unlike webUrl and pageUrl.
        /// </summary>
        [DataMember(Name = "boardURL")]
        public string BoardURL { get; set; }
        [DataMember(Name = "actionsIsOn")]
        public bool ActionsIsOn { get; set; }

    }
}
