/*
 * Plain data holder that pairs a parent's identifier and name with its list of child term-store
 * objects. Each property only reads or writes its backing field, with no validation.
 */
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy.WebServices {
	public class TermStoreGenericParent
	{
        /// <summary>
        /// Starts as null; a list must be assigned before children can be added.
        /// </summary>
        private System.Collections.Generic.List<Microsoft.SharePoint.Taxonomy.WebServices.TermStoreGenericObject> chField;

		private string pIdField;

		private string pNField;

        public System.Collections.Generic.List<Microsoft.SharePoint.Taxonomy.WebServices.TermStoreGenericObject> Children
		{
            get { return this.chField; }
            set { this.chField = value; }
		}

		public string ParentId
		{
			get
			{
				return this.pIdField;
			}
			set
			{
				this.pIdField = value;
			}
		}

		public string ParentName
		{
			get
			{
				return this.pNField;
			}
			set
			{
				this.pNField = value;
			}
		}
	}
}
