/*
 * Holds the only setting of the Yahoo-style slider engine, an integer interval that defaults to
 * 3000.
 */
namespace Prirador.SharePoint.ImageSlider.EnginesProperties.YahooStyle
{
    using System;

    [Serializable]
    public class YahooStyleProperty : EngineProperties
    {
        private int _interval = 3000;

        public int Interval
        {
            get { return _interval; }
            set { _interval = value; }
        }
    }
}
