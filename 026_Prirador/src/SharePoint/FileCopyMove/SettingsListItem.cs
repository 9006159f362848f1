/*
 * Serializable settings for one list, created with defaults: CAML, FAST search and taxonomy
 * filters enabled, a FAST result length of 50, a view limit of 100, no selected fields, cross-site
 * operations allowed, and a default filter of Guid.Empty as text.
 */
namespace Prirador.SharePoint.FileCopyMove
{
    using Microsoft.SharePoint;
    using System;

    [Serializable]
    public class SettingsListItem
    {
        public SettingsListItem()
        {
            IsEnableCamlFilter = true;
            IsEnableFastSearch = true;
            FastSearchResultLenght = 50;
            FastSearchSelectedFields = string.Empty;
            IsEnableTaxonomy = true;
            LimitView = 100;
            // Guid.Empty as text matches the tree view option's value on the settings page, so new
            // settings select that filter.
            DefaultFilter = Guid.Empty.ToString();
            AllowCrossSiteOperation = true;
        }


        public bool IsEnableCamlFilter { get; set; }


        public bool IsEnableFastSearch { get; set; }


        public int FastSearchResultLenght { get; set; }


        public string FastSearchSelectedFields { get; set; }


        public bool IsEnableTaxonomy { get; set; }


        public int LimitView { get; set; }


        public string DefaultFilter { get; set; }


        public bool AllowCrossSiteOperation { get; set; }
    }
}
