/*
 * Holds one location shown by the clock-and-weather part: a display name, a location code, a
 * time-zone offset, page container ids and which temperature units to show. The constructors chain
 * from the general to the specific. The two-string constructor passes DegreeType.None, so both
 * unit flags start false, and the later constructors build on that. The unit choice lives in two
 * independent flags. DegreeType is only filled by the constructor that takes it. Items sort by the
 * ordinal order of their location codes.
 */
using System;

namespace Prirador.ClockAndWeather
{
    /// <summary>
    /// Marked serializable, so all fields, including the readonly degree type, go with the object
    /// when it is serialized.
    /// </summary>
    [Serializable]
    public class ClockAndWeatherItem : IComparable<ClockAndWeatherItem>
    {
        /// <summary>
        /// Set only by the constructor that takes a location name, a location code and a
        /// DegreeType. Every other constructor leaves it at the enum's default value.
        /// </summary>
        private readonly DegreeType _degreeType;
        private string _containerId;
        private string _footerContainerId;
        private bool _isAutolocation;
        private bool _isCelsius;
        private bool _isFahrenheit;
        private string _locationCode;
        private string _locationName;
        private int _timeZoneOffset;

        public ClockAndWeatherItem()
        {
        }

        /// <summary>
        /// Turns a DegreeType into the two unit flags. A value outside the four named cases leaves
        /// both flags false.
        /// </summary>
        public ClockAndWeatherItem(DegreeType type) : this()
        {
            switch (type)
            {
                case DegreeType.Both:
                    {
                        IsCelsius = true;
                        IsFahrenheit = true;
                        break;
                    }
                case DegreeType.Celsius:
                    {
                        IsCelsius = true;
                        IsFahrenheit = false;
                        break;
                    }
                case DegreeType.Fahrenheit:
                    {
                        IsCelsius = false;
                        IsFahrenheit = true;
                        break;
                    }
                case DegreeType.None:
                    {
                        IsCelsius = false;
                        IsFahrenheit = false;
                        break;
                    }
            }
        }

        public ClockAndWeatherItem(string locationName, string locationCode) : this(DegreeType.None)
        {
            LocationCode = locationCode;
            LocationName = locationName;
        }

        /// <summary>
        /// The location flag is set after the chained constructor, so the units stay as
        /// DegreeType.None left them.
        /// </summary>
        public ClockAndWeatherItem(string locationName, string locationCode, bool isAutolocation)
            : this(locationName, locationCode)
        {
            IsAutolocation = isAutolocation;
        }

        public ClockAndWeatherItem(string locationName, string locationCode, int timeZoneOffset)
            : this(locationName, locationCode)
        {
            TimeZoneOffset = timeZoneOffset;
        }

        /// <summary>
        /// Stores the degree type and sets IsCelsius and IsFahrenheit to match it.
        /// </summary>
        public ClockAndWeatherItem(string locationName, string locationCode, DegreeType degreeType)
            : this(locationName, locationCode)
        {
            // Later changes to IsCelsius or IsFahrenheit don't update this field, so the two can
            // disagree.
            _degreeType = degreeType;
            IsCelsius = degreeType == DegreeType.Celsius || degreeType == DegreeType.Both;
            IsFahrenheit = degreeType == DegreeType.Fahrenheit || degreeType == DegreeType.Both;
        }

        public bool IsAutolocation
        {
            get { return _isAutolocation; }
            set { _isAutolocation = value; }
        }

        public bool IsCelsius
        {
            get { return _isCelsius; }
            set { _isCelsius = value; }
        }

        public bool IsFahrenheit
        {
            get { return _isFahrenheit; }
            set { _isFahrenheit = value; }
        }

        public string LocationName
        {
            get { return _locationName; }
            set { _locationName = value; }
        }


        public string LocationCode
        {
            get { return _locationCode; }
            set { _locationCode = value; }
        }

        public string ContainerId
        {
            get { return _containerId; }
            set { _containerId = value; }
        }

        public string FooterContainerId
        {
            get { return _footerContainerId; }
            set { _footerContainerId = value; }
        }

        public int TimeZoneOffset
        {
            get { return _timeZoneOffset; }
            set { _timeZoneOffset = value; }
        }

        /// <summary>
        /// Read-only. It reports the constructor argument, not the current IsCelsius and
        /// IsFahrenheit flags.
        /// </summary>
        public DegreeType DegreeType
        {
            get { return _degreeType; }
        }

        /// <summary>
        /// Compares characters by code, so case matters: "NY" sorts before "ny" because 'N' is 78
        /// and 'n' is 110. A null LocationCode sorts before any non-null one, but other itself must
        /// not be null.
        /// </summary>
        public int CompareTo(ClockAndWeatherItem other)
        {
            return string.Compare(LocationCode, other.LocationCode, StringComparison.Ordinal);
        }
    }
}
