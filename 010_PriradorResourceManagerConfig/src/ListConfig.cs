/*
 * Plain settings object describing one list: its names, template type as an int, visibility, field
 * schema XML and named views.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Prirador.ResourceManager.Config
{
    public class ListConfig
    {
        public string Name { get; set; }

        public int Type { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string Image { get; set; }

        public bool Hidden { get; set; }

        public string[] Fields { get; set; }

        /// <summary>
        /// Maps each view name to the column names the view shows, in order.
        /// </summary>
        public Dictionary<string, StringCollection> Views { get; set; }
    }
}
