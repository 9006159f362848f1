/*
 * Carries one list's settings between the settings list and its callers. The constructor sets the
 * defaults that GetSettings keeps when no entry or column value exists: LimitView 100,
 * FastSearchResultLenght 50, all three flags true and Guid.Empty text as DefaultFilter.
 */
using System;

namespace Prirador.SharePoint.FileDeleter
{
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
            DefaultFilter = Guid.Empty.ToString();
        }
        public bool IsEnableCamlFilter { get; set; }
        public bool IsEnableFastSearch { get; set; }
        public int FastSearchResultLenght { get; set; }
        public string FastSearchSelectedFields { get; set; }
        public bool IsEnableTaxonomy { get; set; }
        public int LimitView { get; set; }
        public string DefaultFilter { get; set; }
    }
}
