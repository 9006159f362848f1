/*
 * Code-behind for a user control template: it declares protected fields for the Repeater, Literal,
 * TextBox, CheckBox and div controls of the markup and holds no logic.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Prirador.ClockAndWeather.WebPart.Templates
{
    public class ColorSettingsToolPartTemplate : System.Web.UI.UserControl
    {
        /// <summary>
        /// When the control is built, ASP.NET fills each of these fields with the markup control
        /// whose ID matches the field name. Renaming only one side leaves the field null.
        /// </summary>
        protected Repeater ColorList;
        protected Repeater ColorList1;
        protected Literal ltrFirstDayOfWeek;
        protected Literal ltrDayStart;
        protected Literal ltrDayEnd;
        protected Literal ltrRowsPerHour;
        protected Literal ltrRowHeight;
        protected Literal ltrLabelsPerHour;
        protected Literal ltrTodayBackground;
        protected Literal ltrColor;
        protected Literal ltrTodayHeaderBackground;
        protected Literal ltrColor1;
        protected TextBox txtHeight;
        protected Literal ltrHeight;
        protected TextBox tbRedTB;
        protected TextBox tbGreenTB;
        protected TextBox tbBlueTB;
        protected TextBox tbRedTHB;
        protected TextBox tbGreenTHB;
        protected TextBox tbBlueTHB;
        protected HtmlGenericControl divTBColor;
        protected HtmlGenericControl divTHBColor;
        protected CheckBox cbShowZeroesInTimeString;
    }
}
