/*
 * A list of selected taxonomy suggestions whose ToString joins their default labels.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.GanttView.Taxonomy
{
  public class SelectedSuggestionReturnObjectList : List<Microsoft.SharePoint.Taxonomy.WebServices.SuggestionReturnObject>
  {
    public SelectedSuggestionReturnObjectList()
    {
    }

    public override string ToString()
    {
      System.Text.StringBuilder sbSuggestions = new System.Text.StringBuilder();
      foreach (Microsoft.SharePoint.Taxonomy.WebServices.SuggestionReturnObject item in this)
			{
				// Every label is followed by "; ", including the last one. An empty list gives an
				// empty string.
				sbSuggestions.Append(item.DefaultLabel);
				sbSuggestions.Append("; ");
			}
      return sbSuggestions.ToString();
    }
  }
}
