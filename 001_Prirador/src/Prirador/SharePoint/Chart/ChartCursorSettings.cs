/*
 * Holds cursor, tooltip and zoom options as plain properties over private fields. LoadChartData
 * creates an instance only when EnableChartZoom parses as true. It then sets SC,
 * ShowCrosshairReadout and Z to true, and every other property keeps its default.
 */
namespace Prirador.SharePoint.Chart
{
    public class ChartCursorSettings
    {

        private string _cursorStyle = "crosshair";
        private bool _showCursor;
        private bool _steeringCursor;
        private bool _fullMouse = false;
        private string _toolTipLocation = "se";
        private int _toolTipOpasity = 5;
        private bool _showToolTipUpperPanel = true;
        private bool _cross = true;
        private bool _zoom;

        public ChartCursorSettings()
        {
        }

        public string CS
        {
            get { return this._cursorStyle; }
            set { this._cursorStyle = value; }
        }
        public bool SC
        {
            get { return this._showCursor; }
            set { this._showCursor = value; }
        }
        public bool ST
        {
            get { return this._steeringCursor; }
            set { this._steeringCursor = value; }
        }
        public bool FM
        {
            get { return this._fullMouse; }
            set { this._fullMouse = value; }
        }
        public string TL
        {
            get { return this._toolTipLocation; }
            set { this._toolTipLocation = value; }
        }
        /// <summary>
        /// Reads and writes _toolTipOpasity, which starts at 5; LoadChartData does not assign it,
        /// so clients get 5.
        /// </summary>
        public int ZoomSensitivity
        {
            get { return this._toolTipOpasity; }
            set { this._toolTipOpasity = value; }
        }
        public bool STUP
        {
            get { return this._showToolTipUpperPanel; }
            set { this._showToolTipUpperPanel = value; }
        }
        /// <summary>
        /// Already true by default, so the assignment in LoadChartData leaves it unchanged.
        /// </summary>
        public bool ShowCrosshairReadout
        {
            get { return this._cross; }
            set { this._cross = value; }
        }
        /// <summary>
        /// False by default; set to true only in the EnableChartZoom branch.
        /// </summary>
        public bool Z
        {
            get { return this._zoom; }
            set { this._zoom = value; }
        }
    }
}
