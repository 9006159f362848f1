/*
 * Holds pie chart diameter, slice margin and fill options; LoadChartData creates one only for
 * chart type Pie.
 */
namespace Prirador.SharePoint.Chart
{
    public class ChartPieSettings
    {
        /// <summary>
        /// Diameter and slice margin stay -1 when their keys are absent, and LoadChartData does not
        /// assign fill.
        /// </summary>
        private int _pieCharDiameter = -1;
        private int _pieChartSliceMargin = -1;
        private bool _pieChartFill = true;

        public ChartPieSettings()
        {}

        public int PCD
        {
            get { return this._pieCharDiameter; }
            set { this._pieCharDiameter = value; }
        }
        public int PCSM
        {
            get { return this._pieChartSliceMargin; }
            set { this._pieChartSliceMargin = value; }
        }
        public bool PCF
        {
            get { return this._pieChartFill; }
            set { this._pieChartFill = value; }
        }
    }
}
