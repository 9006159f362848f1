/*
 * Holds one configured location for the clock and weather display: a display name, a location
 * code, a container id, a whole-number time zone offset and two flags for which temperature scales
 * to show. The class is marked serializable. It exposes every field through a public get/set
 * property and has a parameterless constructor, so a serializer can rebuild it field by field. The
 * other constructors chain, each calling a shorter one first and then setting more fields. Items
 * sort by location code through CompareTo.
 */
using System;
using System.Xml.Serialization;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;


namespace Prirador.ClockAndWeather.WebPart
{
	[Serializable]
	public class ClockAndWeatherItem : IComparable< ClockAndWeatherItem>
	{

        #region Private variables

        private bool isCelsius;
        private bool isFahrenheit;
        private string locationName;
        private string locationCode;
        private string containerId;
        private int timeZoneOffset;
       
        #endregion

        #region Public properties

        public bool IsCelsius
        {
            get
            {
                return isCelsius;
            }
            set
            {
                isCelsius = value;
            }
        }
        public bool IsFahrenheit
        {
            get
            {
                return isFahrenheit;
            }
            set
            {
                isFahrenheit = value;
            }
        }


        public string LocationName
        {
            get
            {
                return locationName;
            }
            set
            {
                locationName = value;
            }
        }
        public string LocationCode
        {
            get
            {
                return locationCode;
            }
            set
            {
                locationCode = value;
            }
        }
        public string ContainerId
        {
            get
            {
                return containerId;
            }
            set
            {
                containerId = value;
            }
        }
        public int TimeZoneOffset
        {
            get
            {
                return timeZoneOffset;
            }
            set
            {
                timeZoneOffset = value;
            }
        }
        #endregion


        #region Constructor

        /// <summary>
		/// Default constructor
		/// </summary>
        public ClockAndWeatherItem()
        {

        }

        /// <summary>
        /// Turns the four-way DegreeType choice into the two independent flags: Both sets both and
        /// None clears both. A value outside these four cases matches no branch and leaves both
        /// flags at their default of false.
        /// </summary>
        public ClockAndWeatherItem( DegreeType degreeType ):this()
        {
            switch (degreeType)
            {
                case DegreeType.Both:
                    this.IsCelsius = true;
                    this.IsFahrenheit = true;
                    break;
                case DegreeType.Celsius:
                    this.IsCelsius = true;
                    this.IsFahrenheit = false;
                    break;
                case DegreeType.Fahrenheit:
                    this.IsCelsius = false;
                    this.IsFahrenheit = true;
                    break;
                case DegreeType.None:
                    this.IsCelsius = false;
                    this.IsFahrenheit = false;
                    break;

            }
        }

        /// <summary>
        /// Chains through DegreeType.None, so an item made from a name and a code starts with both
        /// scale flags false, a TimeZoneOffset of 0 and a null ContainerId.
        /// </summary>
        public ClockAndWeatherItem( string locationName  , string locationCode  ):this(DegreeType.None)
        {
            this.LocationCode = locationCode;
            this.LocationName = locationName ;
        }


        public ClockAndWeatherItem(string locationName, string locationCode, int timeZoneOffset)
            : this(locationName, locationCode)
        {
            this.TimeZoneOffset = timeZoneOffset;
        }

        public ClockAndWeatherItem(string locationName, string locationCode,
              DegreeType degreeType)
            : this(locationName, locationCode)
        {
            // Gives the same mapping as the switch constructor, written as boolean expressions:
            // Celsius gives IsCelsius true and IsFahrenheit false. These assignments overwrite the
            // false values left by the chained None constructor.
            this.IsCelsius = degreeType == DegreeType.Both || degreeType == DegreeType.Celsius;
            this.IsFahrenheit = degreeType == DegreeType.Both || degreeType == DegreeType.Fahrenheit;
        }
        #endregion


        #region IComparable< ClockAndWeatherItem> Members

        public int CompareTo(ClockAndWeatherItem other)
        {
            // Orders items by LocationCode using the culture-sensitive string.CompareTo, so
            // List.Sort arranges items by code regardless of their names. Neither other nor this
            // item's LocationCode may be null, or a NullReferenceException is thrown.
            return LocationCode.CompareTo(other.LocationCode);

        }

        #endregion
    }
}
