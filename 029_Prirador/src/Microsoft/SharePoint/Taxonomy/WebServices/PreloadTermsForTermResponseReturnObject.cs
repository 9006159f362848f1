/*
 * Data holder for a preload reply: a Type string and a Content list of TermStoreGenericParent
 * entries, each of which carries its own list of TermStoreGenericObject, stored unchecked.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class PreloadTermsForTermResponseReturnObject
    {
        private string _type;

        private List<TermStoreGenericParent> _c;

        public string Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        public List<TermStoreGenericParent> Content
        {
            get
            {
                return _c;
            }
            set
            {
                _c = value;
            }
        }
    }
}
