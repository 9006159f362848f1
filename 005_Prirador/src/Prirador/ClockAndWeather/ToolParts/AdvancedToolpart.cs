/*
 * Provides the editor panel for the clock-and-weather web part's advanced settings.
 * CreateChildControls loads a user control, gives it the web part being edited and adds it to the
 * panel. ApplyChanges copies the control's values into the web part's properties, and SyncChanges
 * makes sure the control exists and then refreshes the web part. ApplyChanges reads _control,
 * which only CreateChildControls assigns.
 */
using System;

using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.ClockAndWeather.CONTROLTEMPLATES;

namespace Prirador.ClockAndWeather.ToolParts
{
    public sealed class AdvancedToolpart : SPEditorPart
    {
        #region Fields

        private const string ControlPath = "AdvancedToolpartControl.ascx";
        private AdvancedToolpartControl _control;

        #endregion

        #region Methods

        public AdvancedToolpart(string id, string title) : base(id, title)
        {
        }

        public override bool ApplyChanges()
        {
            // WebPartToEdit must be a ClockAndWeatherWebPart; otherwise the cast throws
            // InvalidCastException.
            var webPart = (ClockAndWeatherWebPart)WebPartToEdit;

            webPart.ColorText = _control.TextColor;
            webPart.ColorBackground = _control.BackgroundColor;
            webPart.ColorNonWorkingBG = _control.NonWorkingBGColor;
            webPart.Forecast = _control.Forecast;
            webPart.ImageHeight = _control.ImageHeight;
            // Seconds are always zero. For example, StartHour 8 and StartMin 30 give 08:30:00, and
            // an hour of 25 becomes one day and one hour.
            webPart.WorkDayStart = new TimeSpan(_control.StartHour, _control.StartMin, 0);
            webPart.WorkDayEnd = new TimeSpan(_control.EndHour, _control.EndMin, 0);
            webPart.EnableNonWorking = _control.EnableNonWorking;
            webPart.AddJQuery = _control.AddJQuery;

            return true;
        }

        public override void SyncChanges()
        {
            EnsureChildControls();

            var webPart = (ClockAndWeatherWebPart)WebPartToEdit;
            webPart.Refresh();
        }


        protected override void CreateChildControls()
        {
            _control =
                (AdvancedToolpartControl)Page.LoadControl($@"~/_controltemplates/15/Prirador.ClockAndWeather/{ControlPath}");

            // A unique ID is built from the part's own ID, so an editor part with ID "Adv" names
            // the control "AdvPropertiesTemplate".
            _control.ID = $"{ID}PropertiesTemplate";

            // The control gets the web part before it is added to the panel.
            _control.ClockWebPart = (ClockAndWeatherWebPart)WebPartToEdit;

            ControlPanel.Controls.Add(_control);

            base.CreateChildControls();
        }

        #endregion
    }
}
