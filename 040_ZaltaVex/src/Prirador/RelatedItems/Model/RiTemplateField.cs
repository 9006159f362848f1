using System.Web.UI.WebControls;

namespace Prirador.RelatedItems.Model
{
    /// <summary>
    /// Written from RelatedGrid (defined nowhere): a grid column of item templates that names the list column it
    /// shows (DataField), which is also what the column sorts by.
    /// </summary>
    public class RiTemplateField : TemplateField
    {
        public string DataField
        {
            get { return SortExpression; }
            set { SortExpression = value; }
        }
    }
}
