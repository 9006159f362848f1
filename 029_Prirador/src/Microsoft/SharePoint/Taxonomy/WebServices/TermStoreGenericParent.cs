/*
 * Data holder with a Ch list of TermStoreGenericObject and two strings, PId and PN; each property
 * reads and writes its own backing field with no checks, so any of them may be null.
 */
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class TermStoreGenericParent
    {
        private List<TermStoreGenericObject> _d;

        private string _p;

        private string _pn;

        public List<TermStoreGenericObject> Ch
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

        public string PId
        {
            get
            {
                return _p;
            }
            set
            {
                _p = value;
            }
        }

        public string PN
        {
            get
            {
                return _pn;
            }
            set
            {
                _pn = value;
            }
        }
    }
}
