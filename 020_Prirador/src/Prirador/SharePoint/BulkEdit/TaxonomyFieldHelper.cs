using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System.Web.UI;


namespace Prirador.SharePoint.BulkEdit
{
	internal static class TaxonomyFieldHelper
	{
		/// <summary>
		/// creates Taxonomy control with appropriete data
		/// </summary>
		/// <returns>Taxonomy control</returns>
		internal static Control CreateTaxonomyControl(SPSite currentSite, SPField field)
		{
            TaxonomyField taxonomyField = field as TaxonomyField;
            if (taxonomyField == null)
                return null;
            // The term store lookup below needs this session; TermStores[0] throws when the site
            // has no term store.
            var taxonomySession = new TaxonomySession(currentSite);

			TaxonomyWebTaggingControl fieldControl = new TaxonomyWebTaggingControl();
			fieldControl.IsMulti = taxonomyField.AllowMultipleValues;
            // Users may add new terms for every taxonomy field, not only keyword fields.
            fieldControl.IsAddTerms = true;

            // keyword fields use the default keywords term store, all others the first term store
            Guid termStoreId = taxonomyField.IsKeyword ? taxonomySession.DefaultKeywordsTermStore.Id : taxonomySession.TermStores[0].Id;

            if (taxonomyField.IsKeyword)
            {
                fieldControl.AllowFillIn = true;

                //Show Add commands
                fieldControl.IsAddTerms = true;

                //Show Term Sets but not Term Stores
                fieldControl.IsSpanTermSets = true;
                fieldControl.IsSpanTermStores = false;
            }
            // The field's own term set id is added to TermSetId.
            fieldControl.TermSetId.Add(taxonomyField.TermSetId);


			fieldControl.FieldName = field.Title;
			fieldControl.FieldId = field.Id.ToString();
			fieldControl.SSPList = taxonomyField.SspId.ToString();
		

			fieldControl.AnchorId = taxonomyField.AnchorId;
			// Anchor and term set restrict the picker to the branch bound to the field.
			fieldControl.TermSetList = taxonomyField.TermSetId.ToString();

            return fieldControl;
		}
		
		/// <summary>
		/// gets a value from taxonomy web part
		/// </summary>
		internal static String GetTaxonomyText(Control control)
			{
            var returnString = String.Empty;

            // Direct cast, so passing any control not made by CreateTaxonomyControl throws
            // InvalidCastException.
            var fieldControl = (Microsoft.SharePoint.Taxonomy.TaxonomyWebTaggingControl)control;

            returnString = fieldControl.Text;

            return returnString;
			}
		
        /// <summary>
        /// sets value from a string to Taxonomy field
        /// </summary>
        internal static void SetTaxonomyValue(SPField currentField, SPListItem valueToSave, string stringValue)
			{
                TaxonomyField taxField = currentField as TaxonomyField;

                if (taxField == null) return;

                if (taxField.AllowMultipleValues)
                {
                    string strTaxonomy = stringValue;
                    TaxonomyFieldValueCollection taxValues = new TaxonomyFieldValueCollection(currentField);
                    taxValues.PopulateFromLabelGuidPairs(strTaxonomy);  
			        taxField.SetFieldValue(valueToSave, taxValues);
                }
                else
                {
                    TaxonomyFieldValue taxValue = new TaxonomyFieldValue(currentField);
                    taxValue.PopulateFromLabelGuidPair(stringValue);
                    taxField.SetFieldValue(valueToSave, taxValue);
                }
            }


    }
}
