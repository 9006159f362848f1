/*
 * Holds legend placement and font options as serializable properties over private fields.
 * LoadChartData builds one only when ShowChartLegend parses as true. It then sets all five
 * properties from web part property strings; otherwise the client receives null in place of an
 * instance.
 */
namespace Prirador.SharePoint.Chart
{
    using System;

    /// <summary>
    /// The chart legend settings.
    /// </summary>
    [Serializable]
    public class ChartLegendSettings
    {

        #region Fields

        /// <summary>
        /// The m_location.
        /// </summary>
        private string _location = "ne";

        /// <summary>
        /// The m_legend font color.
        /// </summary>
        private string _legendFontColor = string.Empty;

        /// <summary>
        /// The m_legend font size.
        /// </summary>
        private int _legendFontSize;

        /// <summary>
        /// The m_legend position x.
        /// </summary>
        private int _legendPositionX;

        /// <summary>
        /// The m_legend position y.
        /// </summary>
        private int _legendPositionY;

        #endregion Fields

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the ChartLegendSettings class.
        /// </summary>
        public ChartLegendSettings()
        {

        }

        #endregion Constructors and Destructors

        #region Public Properties

        /// <summary>
        /// Gets or sets CLL
        /// </summary>
        public string CLL
        {
            // Starts as "ne"; LoadChartData replaces it with the ChartLegendPosition text
            // unchanged.
            get { return this._location; }
            set { this._location = value; }
        }

        /// <summary>
        /// Gets or sets LFC
        /// </summary>
        public string LFC
        {
            // Built by int.Parse of LegendFontColor followed by ChartHelper.ArgbToHexString; a
            // non-numeric value throws.
            get { return this._legendFontColor; }
            set { this._legendFontColor = value; }
        }

        /// <summary>
        /// Gets or sets LFS
        /// </summary>
        public int LFS
        {
            // Taken from int.Parse of LegendFontSize, and 0 when an instance is built without
            // setting it.
            get { return this._legendFontSize; }
            set { this._legendFontSize = value; }
        }

        /// <summary>
        /// Gets or sets LPX
        /// </summary>
        public int LPX
        {
            // Offsets come from LegendPositionX and LegendPositionY, each parsed with int.Parse.
            get { return this._legendPositionX; }
            set { this._legendPositionX = value; }
        }

        /// <summary>
        /// Gets or sets LPY
        /// </summary>
        public int LPY
        {
            get { return this._legendPositionY; }
            set { this._legendPositionY = value; }
        }

        #endregion Public Properties
    }
}
