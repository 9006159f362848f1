using System.Windows;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    /// <summary>
    /// Groups suggestion results under a header text and an IsNewKeyword flag, using plain
    /// accessors with no validation.
    /// </summary>
    public class SuggestionGroupReturnObject
    {
        private string _header;
        private bool _isNewKeyword;
        private List<SuggestionReturnObject> _suggestions;

        /// <summary>
        /// Writes the same field as the Suggestions setter, and the list is kept by reference, not
        /// copied.
        /// </summary>
        public void ApplySuggestions(List<SuggestionReturnObject> value)
        {
            _suggestions = value;
        }

        public string Header
        {
            get
            {
                return _header;
            }
            set
            {
                _header = value;
            }
        }

        public bool IsNewKeyword
        {
            get
            {
                return _isNewKeyword;
            }
            set
            {
                _isNewKeyword = value;
            }
        }

        /// <summary>
        /// Null until it is assigned through this setter or through ApplySuggestions.
        /// </summary>
        public List<SuggestionReturnObject> Suggestions
        {
            get
            {
                return _suggestions;
            }
            set
            {
                _suggestions = value;
            }
        }
    }
} // Microsoft.SharePoint.Taxonomy.WebServices
