/*
 * Read-only data holders for weather results. WeatherCondition bundles a WeatherLocation, a
 * CurrentCondition, a WeatherDataProvider and a list of WeatherForecast, and CurrentCondition
 * carries a Sky value. Each class takes all its values in its constructor and exposes them only
 * through getters, so its fields are not reassigned after construction. MsnWeatherService builds
 * them from parsed XML, so integer fields can hold int.MaxValue, and dates can hold the parse
 * time, where the source value did not parse.
 */
using System;
using System.Collections.Generic;

namespace Prirador.ClockAndWeather.WebPart
{
    /// <summary>
    /// One day's forecast. LowTemp and HighTemp come from ParseToInt in MsnWeatherService, so a
    /// value of int.MaxValue there marks an unparsed temperature rather than a reading.
    /// </summary>
    public class WeatherForecast
    {

        private int lowTemp;
        private int highTemp;
        private DateTime date;
        private string dayOfWeek;
        private int skyCodeDay;
        private string skyTextDay;
        private string precipitation;

        public WeatherForecast(
            int lowTemp,
            int highTemp,
            DateTime date,
            string dayOfWeek,
            int skyCodeDay,
            string skyTextDay,
            string precipitation
        )
        {
            this.lowTemp = lowTemp;
            this.highTemp = highTemp;
            this.date = date;
            this.dayOfWeek = dayOfWeek;
            this.skyCodeDay = skyCodeDay;
            this.skyTextDay = skyTextDay;
            this.precipitation = precipitation;
         
        }

        public int LowTemp
        {
            get
            {
                return lowTemp;
            }
        }

        public int HighTemp
        {
            get
            {
                return highTemp;
            }
        }

        public DateTime Date
        {
            get
            {
                return date;
            }
        }

        public string DayOfWeek
        {
            get
            {
                return dayOfWeek;
            }
        }

        public int SkyCodeDay
        {
            get
            {
                return skyCodeDay;
            }
        }

        /// <summary>
        /// SkyCodeText returns the day's sky text, not a code; the numeric code is SkyCodeDay.
        /// </summary>
        public string SkyCodeText
        {
            get
            {
                return skyTextDay;
            }
        }

        /// <summary>
        /// Precipitation is kept as the raw string from the XML and is not parsed to a number.
        /// </summary>
        public string Precipitation
        {
            get
            {
                return precipitation;
            }
        }

    }

    /// <summary>
    /// Groups the results of one lookup. No argument is checked, so any part is null if the caller
    /// passes null.
    /// </summary>
    public class WeatherCondition
    {

        private WeatherLocation location;
        private CurrentCondition currentCondition;
        private WeatherDataProvider weatherDataProvider;
        private List<WeatherForecast> weatherForeCast;

        public WeatherCondition(
            WeatherLocation location,
            CurrentCondition currentCondition,
            WeatherDataProvider weatherDataProvider,
            List<WeatherForecast> weatherForeCast
        )
        {
            this.location = location;
            this.currentCondition = currentCondition;
            this.weatherDataProvider = weatherDataProvider;
            this.weatherForeCast = weatherForeCast;
        }

        public WeatherLocation Location
        {
            get
            {
                return location;
            }
        }

        public CurrentCondition CurrentCondition
        {
            get
            {
                return currentCondition;
            }
        }

        public WeatherDataProvider WeatherDataProvider
        {
            get
            {
                return weatherDataProvider;
            }
        }

        /// <summary>
        /// Returns the stored list itself rather than a copy, so adding or removing items through
        /// this property changes this condition's own forecasts.
        /// </summary>
        public List<WeatherForecast> WeatherForeCast
        {
            get
            {
                return weatherForeCast;
            }
        }


    }

    /// <summary>
    /// Filled by one of two constructors that set different fields, and which constructor was used
    /// decides which properties carry data.
    /// </summary>
    public class WeatherLocation
    {

        private string city;
        private string area;
        private string weatherLocationCode;
        private string weatherLocationName;
        private string weatherLocationFullName;
        private string zipCode;
        private double longitude;
        private double latitude;
        private double timeZone;
      

        /// <summary>
        /// Takes the location code first. This is the form the location search uses, and it leaves
        /// WeatherLocationName null and Longitude, Latitude and TimeZone at 0.
        /// </summary>
        public WeatherLocation(
            string weatherLocationCode,
            string city,
            string area,
            string weatherLocationFullName,
            string zipCode
        )
        {
            this.weatherLocationCode = weatherLocationCode;
            this.city = city;
            this.area = area;
            this.weatherLocationFullName = weatherLocationFullName;
            this.zipCode = zipCode;

        }


        /// <summary>
        /// Takes city and area first and the code third, unlike the five-argument form. This is the
        /// form the condition lookup uses, and it leaves the full name null, so
        /// WeatherLoctaionFullName is set only on search results.
        /// </summary>
        public WeatherLocation(
            string city,
            string area,
            string weatherLocationCode,
            string weatherLocationName,
            string zipCode,
            double longitude,
            double latitude,
            double timeZone)
        {
            this.city = city;
            this.area = area;
            this.weatherLocationCode = weatherLocationCode;
            this.weatherLocationName = weatherLocationName;
            this.zipCode = zipCode;
            this.longitude = longitude;
            this.latitude = latitude;
            this.timeZone = timeZone;

        }

        public string City
        {
            get
            {
                return city;
            }
        }


        public string Area
        {
            get
            {
                return area;
            }
        }

        public string WeatherLocationCode
        {
            get
            {
                return weatherLocationCode;
            }
        }

        public string WeatherLocationName
        {
            get
            {
                return weatherLocationName;
            }
        }

        public string WeatherLoctaionFullName
        {
            get
            {
                return weatherLocationFullName;
            }
        }

        public string ZipCode
        {
            get
            {
                return zipCode;
            }
        }

        /// <summary>
        /// Longitude, Latitude and TimeZone come from ParseToDouble, which gives 0 for an
        /// unparsable value, so a 0 cannot be told apart from a real reading of zero.
        /// </summary>
        public double Longitude
        {
            get
            {
                return longitude;
            }
        }

        public double Latitude
        {
            get
            {
                return latitude;
            }
        }

        public double TimeZone
        {
            get
            {
                return timeZone;
            }
        }
    }

    /// <summary>
    /// Current observation values. Temperature, FeelsLike, Humidity and WindSpeed come from
    /// ParseToInt and hold int.MaxValue when unparsed, and Date holds the parse time when the date
    /// did not parse.
    /// </summary>
    public class CurrentCondition
    {

        private int temperature;
        private int feelsLike;
        private string observationPoint;
        private int humidity;
        private string windDisplay;
        private int windSpeed;
        private DateTime date;
        private string day;
        private Sky skyCondition;


        /// <summary>
        /// The parameter order differs from the field order: date and day come third and fourth,
        /// and windDisplay comes before windSpeed.
        /// </summary>
        public CurrentCondition(
            int temperature,
            int feelsLike,
            DateTime date,
            string day,
            string observationPoint,
            int humidity,
            string windDisplay,
            int windSpeed,
            Sky skyCondition)
        {
            this.temperature = temperature;
            this.feelsLike = feelsLike;
            this.date = date;
            this.day = day;
            this.observationPoint = observationPoint;
            this.humidity = humidity;
            this.windDisplay = windDisplay;
            this.windSpeed = windSpeed;
            this.skyCondition = skyCondition;


        }

        public int Temperature
        {
            get
            {
                return temperature;
            }
        }

        public int FeelsLike
        {
            get
            {
                return feelsLike;
            }
        }

        public DateTime Date
        {
            get
            {
                return date;
            }
        }

        public string Day
        {
            get
            {
                return day;
            }
        }

        public string ObservationPoint
        {
            get
            {
                return observationPoint;
            }
        }

        public int Humidity
        {
            get
            {
                return humidity;
            }
        }

        /// <summary>
        /// WindDisplay is the wind text as read from the XML, kept apart from the numeric
        /// WindSpeed.
        /// </summary>
        public string WindDisplay
        {
            get
            {
                return windDisplay;
            }
        }

        public int WindSpeed
        {
            get
            {
                return windSpeed;
            }
        }

        public Sky SkyCondition
        {
            get
            {
                return skyCondition;
            }
        }

    }

    /// <summary>
    /// Credits the data source. MsnWeatherService fills Attribution from the attribution2 attribute
    /// and AttributonText from the attribution attribute.
    /// </summary>
    public class WeatherDataProvider
    {
        private string providerName;
        private string attribution;
        private string attributionText;
        private string webSiteUrl;

        public WeatherDataProvider(
            string providerName,
            string attribution,
            string attributionText,
            string webSiteUrl)
        {
            this.providerName = providerName;
            this.attribution = attribution;
            this.attributionText = attributionText;
            this.webSiteUrl = webSiteUrl;
        }

        public string ProviderName
        {
            get
            {
                return providerName;
            }
        }

        public string Attribution
        {
            get
            {
                return attribution;
            }
        }

        public string AttributonText
        {
            get
            {
                return attributionText;
            }
        }

        public string WebSiteUrl
        {
            get
            {
                return webSiteUrl;
            }
        }

    }

    /// <summary>
    /// Sky is a struct, so each assignment or return copies it. A default Sky has a null SkyType
    /// and ImageUrl and a SkyCode of 0.
    /// </summary>
    public struct Sky
    {

        private string skyType;
        private int skyCode;
        private string imageUrl;       
       
        



        public Sky(string skyType,
           int skyCode,
           string imageUrl
        )
        {
            this.skyType = skyType;
            this.skyCode = skyCode;
            this.imageUrl = imageUrl;
         
        }

        public string SkyType
        {
            get
            {
                return skyType;
            }
        }

        public int SkyCode
        {
            get
            {
                return skyCode;
            }
        }

        public string ImageUrl
        {
            get
            {
                return imageUrl;
            }
        }

       

    }
}
