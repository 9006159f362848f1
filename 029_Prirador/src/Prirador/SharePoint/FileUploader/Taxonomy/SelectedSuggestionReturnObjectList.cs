/*
 * Holds the suggestions a user has selected, as a list whose text form joins their default labels.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint.Taxonomy.WebServices;

namespace Prirador.SharePoint.FileUploader.Taxonomy
{
    public class SelectedSuggestionReturnObjectList : List<SuggestionReturnObject>
    {
        public SelectedSuggestionReturnObjectList() { }

        /// <summary>
        /// Each label is followed by "; ", the last one too: two items give "A; B; ". An empty list
        /// gives an empty string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (SuggestionReturnObject obj in this)
            {
                sb.Append(obj.DefaultLabel);
                sb.Append("; ");
            }
            return sb.ToString();
        }
    }
}
