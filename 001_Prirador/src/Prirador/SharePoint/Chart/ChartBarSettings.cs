/*
 * Holds bar chart layout options as four plain properties; LoadChartData creates one only for
 * chart type Bar and overrides a default only when the matching key exists.
 */
namespace Prirador.SharePoint.Chart
{
    public class ChartBarSettings
    {
        private string _barOrientation = "vertical";
        /// <summary>
        /// Width, padding and margin start at -1 and keep that value when their keys are absent.
        /// </summary>
        private int _barWidth = -1;
        private float _barPadding = -1;
        private float _barMarging = -1;

        public ChartBarSettings()
        {
        }

        public string CO
        {
            get { return this._barOrientation; }
            set { this._barOrientation = value; }
        }
        public int BW
        {
            get { return this._barWidth; }
            set { this._barWidth = value; }
        }
        public float BP
        {
            get { return this._barPadding; }
            set { this._barPadding = value; }
        }
        public float BM
        {
            get { return this._barMarging; }
            set { this._barMarging = value; }
        }
    }
}
