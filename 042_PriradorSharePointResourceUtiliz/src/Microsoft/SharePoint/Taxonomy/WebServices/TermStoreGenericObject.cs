/*
 * Carries the properties of one term store item as plain get and set pairs over private fields,
 * with no logic, validation or relation between members, and no change notification. The empty
 * constructor leaves every string null, every flag false and every number 0, so callers must treat
 * unset values as those defaults. Dates and times are kept as raw values: CreatedDate as a string
 * and LastModifiedTime as a long, and neither is parsed or converted here.
 */
using System.Windows;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class TermStoreGenericObject
    {
        private string _description;
        /// <summary>
        /// Held as a long on its own; nothing here ties it to a list of children, so it can differ
        /// from any collection a caller builds.
        /// </summary>
        private long _childCount;
        private string _createdBy;
        private string _lastModifiedBy;
        /// <summary>
        /// Kept as text, so any date parsing is left to the reader.
        /// </summary>
        private string _createdDate;
        /// <summary>
        /// Any int is accepted, including negative values.
        /// </summary>
        private int _sortOrder;
        /// <summary>
        /// Stored as one string and not split into segments.
        /// </summary>
        private string _path;
        /// <summary>
        /// IsAvailable and IsUnavailable are separate fields, and setting one never changes the
        /// other, so both can be true or both false.
        /// </summary>
        private bool _isAvailable;
        /// <summary>
        /// IsDeprecated and IsRetired are likewise independent flags.
        /// </summary>
        private bool _isDeprecated;
        private bool _isSystem;
        /// <summary>
        /// Held as a string with no format check, so null or empty values are accepted.
        /// </summary>
        private string _id;
        private bool _isOpen;
        private bool _isMerged;
        private bool _isPinned;
        private bool _isLocal;
        private bool _isReused;
        private bool _isSearchable;
        private bool _isLocalized;
        /// <summary>
        /// Stored exactly as given; no culture lookup is made.
        /// </summary>
        private string _languageTag;
        /// <summary>
        /// A raw long with no unit conversion here.
        /// </summary>
        private long _lastModifiedTime;
        private string _metadataKey;
        /// <summary>
        /// Null when never assigned, so callers that display it must handle that case.
        /// </summary>
        private string _defaultLabel;
        private string _ownerName;
        private bool _isRetired;
        private string _abbreviation;
        private bool _isSortEnabled;
        private string _providerName;
        private bool _isUnavailable;
        /// <summary>
        /// A plain flag with no check against _childCount.
        /// </summary>
        private bool _isTerminal;
        private int _tier;

        /// <summary>
        /// Sets nothing, so every field keeps its default until a setter runs.
        /// </summary>
        public TermStoreGenericObject()
        {
        }

        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        /// <summary>
        /// Reads and writes _childCount directly, so a count of 0 means either none or never set.
        /// </summary>
        public long ChildCount
        {
            get
            {
                return _childCount;
            }
            set
            {
                _childCount = value;
            }
        }

        public string CreatedBy
        {
            get
            {
                return _createdBy;
            }
            set
            {
                _createdBy = value;
            }
        }

        public string LastModifiedBy
        {
            get
            {
                return _lastModifiedBy;
            }
            set
            {
                _lastModifiedBy = value;
            }
        }

        /// <summary>
        /// Returns the stored text unchanged, with no check that it parses as a date.
        /// </summary>
        public string CreatedDate
        {
            get
            {
                return _createdDate;
            }
            set
            {
                _createdDate = value;
            }
        }

        public int SortOrder
        {
            get
            {
                return _sortOrder;
            }
            set
            {
                _sortOrder = value;
            }
        }

        public string Path
        {
            get
            {
                return _path;
            }
            set
            {
                _path = value;
            }
        }

        /// <summary>
        /// Independent of IsUnavailable; see the field note above.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                return _isAvailable;
            }
            set
            {
                _isAvailable = value;
            }
        }

        public bool IsDeprecated
        {
            get
            {
                return _isDeprecated;
            }
            set
            {
                _isDeprecated = value;
            }
        }

        public bool IsSystem
        {
            get
            {
                return _isSystem;
            }
            set
            {
                _isSystem = value;
            }
        }

        /// <summary>
        /// Returns whatever was assigned, null included.
        /// </summary>
        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public bool IsOpen
        {
            get
            {
                return _isOpen;
            }
            set
            {
                _isOpen = value;
            }
        }

        public bool IsMerged
        {
            get
            {
                return _isMerged;
            }
            set
            {
                _isMerged = value;
            }
        }

        public bool IsPinned
        {
            get
            {
                return _isPinned;
            }
            set
            {
                _isPinned = value;
            }
        }

        public bool IsLocal
        {
            get
            {
                return _isLocal;
            }
            set
            {
                _isLocal = value;
            }
        }

        public bool IsReused
        {
            get
            {
                return _isReused;
            }
            set
            {
                _isReused = value;
            }
        }

        public bool IsSearchable
        {
            get
            {
                return _isSearchable;
            }
            set
            {
                _isSearchable = value;
            }
        }

        public bool IsLocalized
        {
            get
            {
                return _isLocalized;
            }
            set
            {
                _isLocalized = value;
            }
        }

        public string LanguageTag
        {
            get
            {
                return _languageTag;
            }
            set
            {
                _languageTag = value;
            }
        }

        /// <summary>
        /// Returns the stored long unchanged; it is 0 when never set.
        /// </summary>
        public long LastModifiedTime
        {
            get
            {
                return _lastModifiedTime;
            }
            set
            {
                _lastModifiedTime = value;
            }
        }

        public string MetadataKey
        {
            get
            {
                return _metadataKey;
            }
            set
            {
                _metadataKey = value;
            }
        }

        public string DefaultLabel
        {
            get
            {
                return _defaultLabel;
            }
            set
            {
                _defaultLabel = value;
            }
        }

        public string OwnerName
        {
            get
            {
                return _ownerName;
            }
            set
            {
                _ownerName = value;
            }
        }

        public bool IsRetired
        {
            get
            {
                return _isRetired;
            }
            set
            {
                _isRetired = value;
            }
        }

        public string Abbreviation
        {
            get
            {
                return _abbreviation;
            }
            set
            {
                _abbreviation = value;
            }
        }

        public bool IsSortEnabled
        {
            get
            {
                return _isSortEnabled;
            }
            set
            {
                _isSortEnabled = value;
            }
        }

        public string ProviderName
        {
            get
            {
                return _providerName;
            }
            set
            {
                _providerName = value;
            }
        }

        /// <summary>
        /// Setting this flag does not clear IsAvailable.
        /// </summary>
        public bool IsUnavailable
        {
            get
            {
                return _isUnavailable;
            }
            set
            {
                _isUnavailable = value;
            }
        }

        /// <summary>
        /// Returns only the stored flag and is not derived from ChildCount.
        /// </summary>
        public bool IsTerminal
        {
            get
            {
                return _isTerminal;
            }
            set
            {
                _isTerminal = value;
            }
        }

        /// <summary>
        /// Returns the stored int unchanged; it is 0 when never set.
        /// </summary>
        public int Tier
        {
            get
            {
                return _tier;
            }
            set
            {
                _tier = value;
            }
        }
    }
} // Microsoft.SharePoint.Taxonomy.WebServices
