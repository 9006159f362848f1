/*
 * Top-level content of a suggestions reply: the service's type tag and the list of suggestion
 * groups that the client passes on to its subscribers.
 */
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class SuggestionsReturnObject
    {
        #region Methods

        /// <summary>
        /// Stores the given list instance in Groups, like the setter.
        /// </summary>
        public void ApplyGroups(List<SuggestionGroupReturnObject> value)
        {
            this.Groups = value;
        }
        #endregion

        #region Properties
        private List<SuggestionGroupReturnObject> groups;

        /// <summary>
        /// Receives the reply's "__type" value, which the client renames to "Type" before
        /// deserializing.
        /// </summary>
        private string type;
        
        public string Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        public List<SuggestionGroupReturnObject> Groups
        {
            get
            {
                return this.groups;
            }
            set
            {
                this.groups = value;
            }
        }
    

        #endregion

    }
}
