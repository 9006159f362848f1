/*
 * Holds the configuration values for related items; the constructor sets the defaults for paging,
 * adding, ribbon, view selector and new-entry label.
 */
using System;

namespace Prirador.RelatedItems.Model
{
    public class Settings
    {
        public Guid WebId { get; set; }
        public Guid ListId { get; set; }
        public Guid FieldId { get; set; }

        public Guid ViewId { get; set; }
        public String ContentType { get; set; }
        public int PerPage { get; set; }

        public bool AllowAdd { get; set; }
        public bool AllowAddDisp { get; set; }
        public bool ShowRibon { get; set; }
        public bool ShowViewSelector { get; set; }
        public String NewLabel { get; set; }

        /// <summary>
        /// Fields not set here keep their type defaults: empty Guids, a null ContentType, and
        /// AllowAddDisp false. PerPage starts at 0.
        /// </summary>
        public Settings()
        {
            PerPage = 0;
            AllowAdd = true;
            ShowRibon = true;
            ShowViewSelector = false;
            NewLabel = "Add entry";
        }
    }
}
