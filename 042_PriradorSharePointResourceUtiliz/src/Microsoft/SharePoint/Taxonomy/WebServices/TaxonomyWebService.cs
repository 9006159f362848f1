/*
 * Two data shapes for taxonomy web service results. One is a suggestions result with a type string
 * and a list of groups; the other is a paging response that wraps one result object in its d
 * property.
 */
namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    public class SuggestionsReturnObject
    {
        private List<SuggestionGroupReturnObject> groupsField;
        private string typeField;
        /// <summary>
        /// Writes the same field as the Groups setter, so the two are interchangeable. The list
        /// reference is stored as given.
        /// </summary>
        public void ApplyGroups(List<SuggestionGroupReturnObject> value)
        {
            this.groupsField = value;
        }
        public string Type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }
        public List<SuggestionGroupReturnObject> Groups
        {
            get
            {
                return this.groupsField;
            }
            set
            {
                this.groupsField = value;
            }
        }
    }

    /// <summary>
    /// KnownType names the wrapped result type for data contract serialization.
    /// </summary>
    [KnownType(typeof(GetChildTermsInTermWithPagingReturnObject))]
    public class GetChildTermsInTermWithPagingResponse
    {
        private GetChildTermsInTermWithPagingReturnObject resultField;
        public GetChildTermsInTermWithPagingReturnObject d
        {
            get
            {
                return this.resultField;
            }
            set
            {
                this.resultField = value;
            }
        }
    }
}
