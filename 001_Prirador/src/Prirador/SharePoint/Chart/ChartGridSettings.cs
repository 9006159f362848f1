/*
 * Holds grid, border and shadow options for the chart plot area as serializable properties over
 * private fields. LoadChartData creates one before its try block, so a grid object reaches the
 * client even when reading settings fails. After all other sections are set up, it fills seven of
 * the nine properties from web part property strings. If an earlier step throws, every property
 * keeps its default.
 */
namespace Prirador.SharePoint.Chart
{
    using System;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebPartPages;

    /// <summary>
    /// The chart grid settings.
    /// </summary>
    [Serializable()]
    public class ChartGridSettings
    {

        #region Fields

        /// <summary>
        /// The m_draw grid lines.
        /// </summary>
        private bool _drawGridLines = true;

        /// <summary>
        /// The m_grid line width.
        /// </summary>
        private int _gridLineWidth = 1;

        /// <summary>
        /// The m_grid line color.
        /// </summary>
        private string _gridLineColor = string.Empty;

        /// <summary>
        /// The m_background color.
        /// </summary>
        private string _backgroundColor = string.Empty;

        /// <summary>
        /// The m_border color.
        /// </summary>
        private string _borderColor = string.Empty;

        /// <summary>
        /// The m_border width.
        /// </summary>
        private int _borderWidth;

        /// <summary>
        /// The m_draw shadow.
        /// </summary>
        private bool _drawShadow;

        /// <summary>
        /// The m_shadow width.
        /// </summary>
        private int _shadowWidth;

        /// <summary>
        /// The m_shadow angle.
        /// </summary>
        private int _shadowAngle;

        #endregion Fields

        #region Public Properties

        /// <summary>
        /// Gets or sets GDgl
        /// </summary>
        public bool GDgl
        {
            // True by default; overwritten by bool.Parse of DrawGridLines, which throws unless the
            // text is true or false in any letter case.
            get { return this._drawGridLines; }
            set { this._drawGridLines = value; }
        }

        /// <summary>
        /// Gets or sets GLW
        /// </summary>
        public int GLW
        {
            // Defaults to 1 and is replaced by int.Parse of GridLineWidth.
            get { return this._gridLineWidth; }
            set { this._gridLineWidth = value; }
        }

        /// <summary>
        /// Gets or sets GLC
        /// </summary>
        public string GLC
        {
            // The color strings start empty and are filled from GridLinesColor, ChartBgColor and
            // GridBorderColor through ChartHelper.RgbStringToHex.
            get { return this._gridLineColor; }
            set { this._gridLineColor = value; }
        }

        /// <summary>
        /// Gets or sets GBgC
        /// </summary>
        public string GBgC
        {
            get { return this._backgroundColor; }
            set { this._backgroundColor = value; }
        }

        /// <summary>
        /// Gets or sets GBdrC
        /// </summary>
        public string GBdrC
        {
            get { return this._borderColor; }
            set { this._borderColor = value; }
        }

        /// <summary>
        /// Gets or sets GBdrW
        /// </summary>
        public int GBdrW
        {
            // Starts at 0 and takes int.Parse of GridBorderWidth.
            get { return this._borderWidth; }
            set { this._borderWidth = value; }
        }

        /// <summary>
        /// Gets or sets GDShd
        /// </summary>
        public bool GDShd
        {
            // Set from DrawGridShadow with bool.Parse.
            get { return this._drawShadow; }
            set { this._drawShadow = value; }
        }

        /// <summary>
        /// Gets or sets GShdW
        /// </summary>
        public int GShdW
        {
            // Shadow width and angle are not assigned by LoadChartData, so they reach the client
            // as 0.
            get { return this._shadowWidth; }
            set { this._shadowWidth = value; }
        }

        /// <summary>
        /// Gets or sets GShdA
        /// </summary>
        public int GShdA
        {
            get { return this._shadowAngle; }
            set { this._shadowAngle = value; }
        }

        #endregion Public Properties
    }
}
