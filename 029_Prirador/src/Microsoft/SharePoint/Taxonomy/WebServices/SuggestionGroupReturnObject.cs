/*
 * Holds one group of a suggestions reply: a header, a new-keyword flag and its suggestion list.
 * SuggestionsReturnObject.Groups holds these groups, and the client hands that list to
 * GetSuggestionsComleted subscribers.
 */
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class SuggestionGroupReturnObject
    {
        #region Methods

        /// <summary>
        /// Does the same as the Suggestions setter: it stores the given list instance itself, not a
        /// copy, and null is accepted.
        /// </summary>
        public void ApplySuggestions(List<SuggestionReturnObject> value)
        {
            this.Suggestions = value; 
        }

        #endregion

        #region Properties
        private string header;
        
        public string Header
        {
            get
            {
                return this.header;
            }
            set
            {
                this.header = value;
            }
        }

        /// <summary>
        /// Plain flag read from the reply; nothing in this class acts on it.
        /// </summary>
        private bool isNewKeyword;
        
        public bool IsNewKeyword
        {
            get
            {
                return this.isNewKeyword;
            }
            set
            {
                this.isNewKeyword = value;
            }
        }

        private List<SuggestionReturnObject> suggestions;

        public List<SuggestionReturnObject> Suggestions
        {
            get
            {
                return this.suggestions;
            }
            set
            {
                this.suggestions = value;
            }
        }
        #endregion
    }
}
