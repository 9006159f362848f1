/*
 * Settings holder with ten read/write properties, each backed by a private field, whose defaults
 * are set by the parameterless constructor.
 */
using System;

namespace Prirador.SharePoint.FileDownloader
{
    public class SettingsListItem
    {
        /// <summary>
        /// The setters do no validation, so negative sizes or limits and null strings are stored as
        /// given.
        /// </summary>
        bool _FollowWebSettings;
        int _MaxFilesSize;
        bool _IsEnableCamlFilter;
        bool _IsEnableFastSearch;
        int _FastSearchResultLenght;
        string _FastSearchSelectedFields;
        bool _IsEnableTaxonomy;
        int _LimitView;
        string _DefaultFilter;
        bool _IsAllowHyperLink;

        public bool FollowWebSettings
        {
            get { return _FollowWebSettings; }
            set { _FollowWebSettings = value; }
        }
        public int MaxFilesSize
        {
            get { return _MaxFilesSize; }
            set { _MaxFilesSize = value; }
        }
        public bool IsEnableCamlFilter
        {
            get { return _IsEnableCamlFilter; }
            set { _IsEnableCamlFilter = value; }
        }
        public bool IsEnableFastSearch
        {
            get { return _IsEnableFastSearch; }
            set { _IsEnableFastSearch = value; }
        }
        public int FastSearchResultLenght
        {
            get { return _FastSearchResultLenght; }
            set { _FastSearchResultLenght = value; }
        }
        public string FastSearchSelectedFields
        {
            get { return _FastSearchSelectedFields; }
            set { _FastSearchSelectedFields = value; }
        }
        public bool IsEnableTaxonomy
        {
            get { return _IsEnableTaxonomy; }
            set { _IsEnableTaxonomy = value; }
        }
        public int LimitView
        {
            get { return _LimitView; }
            set { _LimitView = value; }
        }
        public string DefaultFilter
        {
            get { return _DefaultFilter; }
            set { _DefaultFilter = value; }
        }
        public bool IsAllowHyperLink
        {
            get { return _IsAllowHyperLink; }
            set { _IsAllowHyperLink = value; }
        }
        /// <summary>
        /// All five flags start true. MaxFilesSize starts at 0, FastSearchResultLenght at 50 and
        /// LimitView at 100. FastSearchSelectedFields starts as string.Empty. DefaultFilter starts
        /// as the text form of Guid.Empty, not as null or empty, so a check for an empty string
        /// will not see it as unset.
        /// </summary>
        public SettingsListItem()
        {
            _FollowWebSettings = true;
            _MaxFilesSize = 0;
            _IsEnableCamlFilter = true;
            _IsEnableFastSearch = true;
            _FastSearchResultLenght = 50;
            _FastSearchSelectedFields = string.Empty;
            _IsEnableTaxonomy = true;
            _LimitView = 100;
            _DefaultFilter = Guid.Empty.ToString();
            _IsAllowHyperLink = true;
        }
    }
}
