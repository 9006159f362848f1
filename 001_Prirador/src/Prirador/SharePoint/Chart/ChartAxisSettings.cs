/*
 * Holds the display settings of one chart axis as a serializable set of short-named properties,
 * each reading and writing one private field with no checks. LoadChartData builds two instances, X
 * first and Y second, fills them from web part property strings and adds them in that order to the
 * list sent to the client, so list position tells the axes apart. Defaults show the axis and its
 * labels, turn autoscale on, leave text and colors empty, set no fixed min or max, and set the
 * numeric fields to zero.
 */
namespace Prirador.SharePoint.Chart
{
    using System;

    /// <summary>
    /// The chart axis settings.
    /// </summary>
    [Serializable]
    public class ChartAxisSettings
    {
        #region Fields

        /// <summary>
        /// The m_show axis.
        /// </summary>
        private bool _showAxis = true;

        /// <summary>
        /// The m_axis label.
        /// </summary>
        private string _axixLabel = string.Empty;

        /// <summary>
        /// The m_axis max.
        /// </summary>
        private double? _axisMax = null;

        /// <summary>
        /// The m_axis min.
        /// </summary>
        private double? _axisMin = null;

        /// <summary>
        /// The m_axis auto scale.
        /// </summary>
        private bool _axisAutoscale = true;

        /// <summary>
        /// The m_number ticks.
        /// </summary>
        private int _numberTicks;

        /// <summary>
        /// The m_tick interval.
        /// </summary>
        private double _tickInterval;

        /// <summary>
        /// The m_axis color.
        /// </summary>
        private string _axisColor = string.Empty;

        /// <summary>
        /// The m_axis id.
        /// </summary>
        private string _axisId = string.Empty;

        /// <summary>
        /// The m_show axis labels.
        /// </summary>
        private bool _showAxisLabels = true;

        /// <summary>
        /// The m_axis label font size.
        /// </summary>
        private int _axisLabelFontSize;

        /// <summary>
        /// The m_axis label font color.
        /// </summary>
        private string _axisLabelFontColor = "";

        /// <summary>
        /// The m_axis labels position x.
        /// </summary>
        private int _axisLabelsPositionX;

        /// <summary>
        /// The m_axis labels position y.
        /// </summary>
        private int _axisLabelsPositionY;

        #endregion Fields

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the ChartAxisSettings class.
        /// </summary>
        public ChartAxisSettings()
        {
        }

        #endregion Constructors and Destructors

        #region Public Properties

        /// <summary>
        /// Gets or sets SA
        /// </summary>
        public bool SA
        {
            // Defaults to true, and LoadChartData also sets it to true for both axes.
            get { return this._showAxis; }
            set { this._showAxis = value; }
        }

        /// <summary>
        /// Gets or sets AL
        /// </summary>
        public string AL
        {
            // Starts as an empty string; LoadChartData assigns the XAxisLabel or YAxisLabel
            // property text unchanged.
            get { return this._axixLabel; }
            set { this._axixLabel = value; }
        }

        /// <summary>
        /// Gets or sets AMax
        /// </summary>
        public double? AMax
        {
            // Null means no fixed upper bound. LoadChartData assigns a value only when AAS is
            // false and XAxisMax or YAxisMax parses as a double; for example "100" gives 100,
            // while "abc" gives null.
            get
            {
                if (this._axisMax.HasValue)
                {
                    // Wraps the stored value again, so the result always equals the field: a
                    // number when set, null otherwise.
                    return new System.Nullable<double>(this._axisMax.Value);
                }
                else
                {
                    return null;
                }
            }

            // Accepts null, which clears the bound.
            set { this._axisMax = value; }
        }

        /// <summary>
        /// Gets or sets AMin
        /// </summary>
        public double? AMin
        {
            // Lower bound, kept by the same rule as AMax: null when autoscaling, when the Min key
            // is absent, or when its text is not a number.
            get
            {
                if (this._axisMin.HasValue)
                {
                    return new System.Nullable<double>(this._axisMin.Value);
                }
                else
                {
                    return null;
                }
            }

            set { this._axisMin = value; }
        }

        /// <summary>
        /// Gets or sets AAS
        /// </summary>
        public bool AAS
        {
            // True by default; when LoadChartData reads false from the Autoscale key, it goes on
            // to read AMin and AMax, otherwise both stay null.
            get { return this._axisAutoscale; }
            set { this._axisAutoscale = value; }
        }

        /// <summary>
        /// Gets or sets ANT
        /// </summary>
        public int ANT
        {
            // Starts at 0, and LoadChartData does not assign it.
            get { return this._numberTicks; }
            set { this._numberTicks = value; }
        }

        /// <summary>
        /// Gets or sets ATI
        /// </summary>
        public double ATI
        {
            // Starts at 0, and LoadChartData does not assign it, so both tick values reach the
            // client as 0 from that path.
            get { return this._tickInterval; }
            set { this._tickInterval = value; }
        }

        /// <summary>
        /// Gets or sets AC
        /// </summary>
        public string AC
        {
            // Empty by default; LoadChartData fills it from XAxisColor or YAxisColor through
            // ChartHelper.RgbStringToHex.
            get { return this._axisColor; }
            set { this._axisColor = value; }
        }

        /// <summary>
        /// Gets or sets AID
        /// </summary>
        public string AID
        {
            get { return this._axisId; }
            set { this._axisId = value; }
        }

        /// <summary>
        /// Gets or sets SAL
        /// </summary>
        public bool SAL
        {
            // Set from ShowXAxisLabels or ShowYAxisLabels with bool.Parse, so text other than true
            // or false throws.
            get { return this._showAxisLabels; }
            set { this._showAxisLabels = value; }
        }

        /// <summary>
        /// Gets or sets ALFS
        /// </summary>
        public int ALFS
        {
            // Filled by int.Parse, so a non-numeric font size throws and stops the rest of the
            // settings setup in LoadChartData.
            get { return this._axisLabelFontSize; }
            set { this._axisLabelFontSize = value; }
        }

        /// <summary>
        /// Gets or sets ALFC
        /// </summary>
        public string ALFC
        {
            // Filled from XAxisFontColor or YAxisFontColor, first parsed as an int and then passed
            // through ChartHelper.ArgbToHexString.
            get { return this._axisLabelFontColor; }
            set { this._axisLabelFontColor = value; }
        }

        /// <summary>
        /// Gets or sets ALPX
        /// </summary>
        public int ALPX
        {
            // Label offsets on both axes come from int.Parse of the matching LabelsPositionX and
            // LabelsPositionY keys.
            get { return this._axisLabelsPositionX; }
            set { this._axisLabelsPositionX = value; }
        }

        /// <summary>
        /// Gets or sets ALPY
        /// </summary>
        public int ALPY
        {
            get { return this._axisLabelsPositionY; }
            set { this._axisLabelsPositionY = value; }
        }

        #endregion Public Properties
    }
}
