/*
 * Holds one PreloadTermsForTermResponseReturnObject in property d; the KnownType attribute lets
 * data contract serialization recognise that type when reading or writing it.
 */
using System.Runtime.Serialization;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    [KnownType(typeof(PreloadTermsForTermResponseReturnObject))]
    public class PreloadTermsForTermResponse
    {
        private PreloadTermsForTermResponseReturnObject _d;

        public PreloadTermsForTermResponseReturnObject d
        {
            get
            {
                return _d;
            }
            set
            {
                _d = value;
            }
        }
    }
}
