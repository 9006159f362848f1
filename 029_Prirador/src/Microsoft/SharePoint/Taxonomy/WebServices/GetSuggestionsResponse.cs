/*
 * Wraps the top-level "d" member of a suggestions reply, so TaxonomyInternalServiceClient can
 * deserialize the JSON and read d.Groups.
 */
using System.Runtime.Serialization;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    /// <summary>
    /// Declares SuggestionsReturnObject as a known type for data-contract serialization of the d
    /// property.
    /// </summary>
    [KnownType(typeof(SuggestionsReturnObject))]
    public class GetSuggestionsResponse
    {
        private SuggestionsReturnObject data;

        public SuggestionsReturnObject d
        {
            get
            {
                return this.data;
            }
            set
            {
                this.data = value;
            }
        }
    }
}
