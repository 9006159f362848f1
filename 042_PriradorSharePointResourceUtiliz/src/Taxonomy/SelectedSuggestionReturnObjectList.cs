/*
 * List of selected taxonomy suggestions whose ToString joins the default labels of its entries
 * into one semicolon-separated string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Text;
using Microsoft.SharePoint.Taxonomy.WebServices;

namespace Prirador.SharePoint.ResourceUtilizationView.Taxonomy
{
    public class SelectedSuggestionReturnObjectList : List<SuggestionReturnObject>
    {
        public SelectedSuggestionReturnObjectList()
        { }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();

            foreach (SuggestionReturnObject suggestionReturnObject in this)
            {
                result.Append(suggestionReturnObject.DefaultLabel);

                // Every label, the last one included, is followed by "; ", so entries A and B give
                // "A; B; " and an empty list gives an empty string.
                result.Append("; ");

            }

            return result.ToString();
        }
    }
}
