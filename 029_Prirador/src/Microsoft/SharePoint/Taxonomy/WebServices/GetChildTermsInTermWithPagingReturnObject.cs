/*
 * Plain data holder pairing a Type string with a Content list of TermStoreGenericObject; both
 * setters store their value unchecked, so Content may be null.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class GetChildTermsInTermWithPagingReturnObject
    {
        private string _type;

        private List<TermStoreGenericObject> _c;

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

        public List<TermStoreGenericObject> Content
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
