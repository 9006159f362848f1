/*
 * Holds the bulk-edit settings of one list as a plain property bag. The settings page binds its
 * controls from the item returned by SettingsListManager.LoadSettings, then fills a new item from
 * those controls and passes it to SaveSettingsItem. The constructor supplies the defaults every
 * new item starts with, so values the page fails to parse on save fall back to them.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.BulkEdit
{
    public class SettingsListItem
    {
        /// <summary>
        /// Title contains list title.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Web id (string).
        /// </summary>
        public string WebId { get; set; }
        /// <summary>
        /// List id (string).
        /// </summary>
        public string ListId { get; set; }
        /// <summary>
        /// You can display menu item.
        /// </summary>
        public bool MenuActive { get; set; }
        /// <summary>
        /// Container for selected fields (ContextMenu).
        /// </summary>
        public List<Field> SelectedFields { get; set; }
        /// <summary>
        /// Default column name (ContextMenu header).
        /// </summary>
        public Field DisplayField { get; set; }
        // ListView id (string).
        public string ListViewId { get; set; }
        /// <summary>
        /// TreeView check box state (true, false).
        /// </summary>
        public bool TreeViewCheckBoxState { get; set; }
        /// <summary>
        /// Start workflow process (true, false).
        /// </summary>
        public bool WFAutoStartEnabled { get; set; }
        /// <summary>
        /// Show ChangeContentType in context menu (true, false).
        /// </summary>
        public bool ChangeCTEnabled { get; set; }
        /// <summary>
        /// Dialog header text (html string).
        /// </summary>
        public string LongOperTrailingHtml { get; set; }
        /// <summary>
        /// Dialog content text (html string).
        /// </summary>
        public string LongOperLeadingHtml { get; set; }
        /// <summary>
        /// Turning on/off caml filter feature.
        /// </summary>
        public bool IsEnableCamlFilter { get; set; }
        /// <summary>
        /// Turning on/off fast search feature.
        /// </summary>
        public bool IsEnableFastSearch { get; set; }
        /// <summary>
        /// Quantity of result in Fast Search view.
        /// </summary>
        public int FastSearchResultLenght { get; set; }
        /// <summary>
        /// Selected fields for Fast Search.
        /// </summary>
        public string FastSearchSelectedFields { get; set; }
        /// <summary>
        /// Turning on/off taxonomy filter feature.
        /// </summary>
        public bool IsEnableTaxonomy { get; set; }
        /// <summary>
        /// Quantity of shown items, when using filter (search) functions
        /// </summary>
        public int LimitView { get; set; }

        /// <summary>
        /// Gives every property a value, so a new item has an empty SelectedFields list rather than
        /// null; only DisplayField starts as null.
        /// </summary>
        public SettingsListItem()
        {
            this.Title = string.Empty;
            this.WebId = string.Empty;
            this.ListId = string.Empty;
            this.MenuActive = false;
            this.SelectedFields = new List<Field>();
            this.DisplayField = null;
            // Equals the value of the first entry the settings page puts in its view list, so a
            // new item selects the current view.
            this.ListViewId = "UseCurrentViewValue";
            this.TreeViewCheckBoxState = false;
            this.WFAutoStartEnabled = false;
            this.ChangeCTEnabled = false;
            // English defaults. The settings page overwrites both on every save with the text box
            // contents, which start out as localized resource texts.
            this.LongOperLeadingHtml = "Please wait while the operation is running.";
            this.LongOperTrailingHtml = "Running stuff that takes time.";
            // All three filter features start enabled.
            this.IsEnableCamlFilter = true;
            this.IsEnableFastSearch = true;
            // Also the values saved when the page's numeric boxes do not parse: 50 search results
            // and 100 shown items.
            this.FastSearchResultLenght = 50;
            this.FastSearchSelectedFields = String.Empty;
            this.LimitView = 100;
            this.IsEnableTaxonomy = true;
        }
    }
}
