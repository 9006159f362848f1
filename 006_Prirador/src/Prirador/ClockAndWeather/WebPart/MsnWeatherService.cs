/*
 * Implements IWeatherService against a weather web service that returns XML. It builds a request
 * URL, fetches and parses the response through DataRequester, and maps XML attributes into
 * WeatherLocation, CurrentCondition, WeatherDataProvider and WeatherForecast objects. Two
 * operations are implemented: a location search, and a condition lookup by location code that the
 * WeatherLocation overload forwards to; the other overloads throw. Numeric and date attributes
 * pass through parse helpers that swallow failures and return fallback values. String attributes
 * are read directly, so every attribute a mapper names must be present on its element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Prirador.ClockAndWeather.WebPart
{
    public class MsnWeatherService : IWeatherService
    {
        // weather.msn.com service URLs
        private const string BaseUrl = "http://weather.msn.com";

        // XPath query constants
        private const string XPathWeather = "weatherdata/weather";
        /// <summary>
        /// These paths are evaluated from the document root, so they match elements under every
        /// weather element in the response, not only under the first one.
        /// </summary>
        private const string XPathCurrent = "weatherdata/weather/current";
        private const string XPathForeCast = "weatherdata/weather/forecast";

        private const string LocationFullNameAttribute = "weatherfullname";
        private const string LocationCodeAttribute = "weatherlocationcode";
        private const string LocationNameAttribute = "weatherlocationname";
        private const string ZipCodeAttribute = "zipcode";
        private const string WebSiteUrlAttribute = "url";
        
        private const string DegreeTypeAttribute = "degreetype";
        private const string LongitudeAttribute = "long";
        private const string LatitudeAttribute = "lat";
        private const string TimeZoneAttribute = "timezone";
        
        private const string ProviderAttribute = "provider";
        private const string AttributionTextAttribute = "attribution";
        /// <summary>
        /// Names a second attribution attribute. GetWeatherDataProvider stores it as Attribution,
        /// while the attribute named by AttributionTextAttribute becomes AttributonText.
        /// </summary>
        private const string AttributionAttribute = "attribution2";

        private const string TemperatureAttribute = "temperature";
        private const string SkyCodeAttribute = "skycode";
        private const string SkyTextAttribute = "skytext";
        private const string DateAttribute = "date";
        private const string DayAttribute = "day";
        private const string ObservationPointAttribute = "observationpoint";
        private const string FeelsLikeAttribute = "feelslike";
        private const string HumidityAttribute = "humidity";
        private const string WindSpeedAttribute = "windspeed";
        private const string WindDisplayAttribute = "winddisplay";
        
        private const string LowTemperatureAttribute = "low";
        private const string HighTemperatureAttribute = "high";
        private const string SkyCodeDayAttribute = "skycodeday";
        private const string SkyCodeTextAttribute = "skytextday";
        private const string PrecipitationAttribute = "precip";

        #region IWeatherService Members

        List<WeatherLocation> IWeatherService.GetWeatherLocations(string searchText)
        {
            DataRequester dataRequester = new DataRequester("http://weather.msn.com/find.aspx?outputview=search&weasearchstr=" + searchText);
            XmlDocument doc = dataRequester.GetXmlData();
            List<WeatherLocation> weatherLocations = new List<WeatherLocation>();
            XmlNodeList weatherNodes = doc.SelectNodes(XPathWeather);
            // Each weather element in the search response becomes one WeatherLocation, in document
            // order, and no matches give an empty list. These use the five-argument constructor,
            // so name, coordinates and time zone are left unset.
            foreach (XmlNode weatherNode in weatherNodes)
            { 
                string weatherLocationFullName = weatherNode.Attributes[LocationFullNameAttribute].Value;
                string weatherLocationCode = weatherNode.Attributes[LocationCodeAttribute].Value;
                // Attributes[...] returns null for a missing attribute. Each element must
                // therefore carry the full-name, location-code and zip-code attributes, or .Value
                // throws NullReferenceException.
                string zipCode = weatherNode.Attributes[ZipCodeAttribute].Value;
                string city = GetCity(weatherLocationFullName);
                string area = GetArea(weatherLocationFullName);
                WeatherLocation weatherLocation = new WeatherLocation(weatherLocationCode, city, area, weatherLocationFullName, zipCode);
                weatherLocations.Add(weatherLocation);

            }
            return weatherLocations;
        }


        WeatherCondition IWeatherService.GetWeatherCondition(string city, string area, string degType)
        {
            throw new Exception("The method or operation is not implemented.");
        }


        WeatherCondition IWeatherService.GetWeatherCondition(WeatherLocation location, string degType)
        {
            string weatherLocationCode = location.WeatherLocationCode;
            // Forwards through an interface cast because the code overload is an explicit
            // implementation and cannot be called on this directly.
            return ((IWeatherService)this).GetWeatherCondition(weatherLocationCode, degType);
        }

        /// <summary>
        /// The degType argument is not read; the request always carries the degree type assigned
        /// below.
        /// </summary>
        WeatherCondition IWeatherService.GetWeatherCondition(string weatherLocationCode, string degType)
        {
            string degreeType = string.Empty;
            //Hmmmm we always want Celsius and convert
                degreeType = "C";

            
            DataRequester dataRequester = new DataRequester("http://weather.msn.com/data.aspx?wealocations=" + weatherLocationCode
                                                            + "&weadegreetype=" + degreeType);
                    
            XmlDocument doc = dataRequester.GetXmlData();
            XmlNode weatherNode = doc.SelectSingleNode(XPathWeather);
            WeatherLocation weatherLocation = GetWeatherLocation(weatherNode, weatherLocationCode);
            // SelectSingleNode returns the first current element. If there is none it returns
            // null, and GetCurrentCondition fails on its first attribute read.
            XmlNode currentNode = doc.SelectSingleNode(XPathCurrent);
            CurrentCondition currentCondition = GetCurrentCondition(currentNode);
            WeatherDataProvider weatherDataProvider = GetWeatherDataProvider(weatherNode);
            // Every forecast element in the document becomes one WeatherForecast, in document
            // order.
            XmlNodeList foreCastNodes = doc.SelectNodes(XPathForeCast);
            List<WeatherForecast> weatherForeCast = GetWeatherForeCast(foreCastNodes);
            WeatherCondition weatherCondition = new WeatherCondition(weatherLocation, currentCondition, weatherDataProvider, weatherForeCast);
          
            return weatherCondition;
        }


        List<WeatherForecast> IWeatherService.GetWeatherForecast(WeatherLocation location)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        List<WeatherForecast> IWeatherService.GetWeatherForecast(string city, string area)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        List<WeatherForecast> IWeatherService.GetWeatherForecast(string locationCode)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Returns the text before the first comma, or the whole name when there is no comma:
        /// "Oslo, Norway" gives "Oslo".
        /// </summary>
        private string GetCity(string locationName)
        {
            if (locationName.IndexOf(",") >= 0)
                return locationName.Substring(0, locationName.IndexOf(","));
            return locationName;
        }

        /// <summary>
        /// Skips the first comma and the character after it, which assumes a comma-space separator:
        /// "Oslo, Norway" gives "Norway". With no comma the whole name is returned, so city and
        /// area are then equal.
        /// </summary>
        private string GetArea(string locationName)
        {
            if (locationName.IndexOf(",") >= 0)
                return locationName.Substring(locationName.IndexOf(",") + 2);
            return locationName;
        }

        /// <summary>
        /// Any value that int.Parse rejects, such as "12.5" or a null, yields int.MaxValue instead
        /// of throwing. Parsing uses the current culture.
        /// </summary>
        private int ParseToInt(string value)
        {
            try
            {
                return int.Parse(value);

            }
            catch
            {
                return int.MaxValue;
            }

        }

        /// <summary>
        /// Parses with the invariant culture, so "59.91" reads the dot as the decimal point on any
        /// server. An unparsable value yields 0, the same as a real zero.
        /// </summary>
        private double ParseToDouble(string value)
        {
            try
            {

                return double.Parse(value, CultureInfo.InvariantCulture);

            }
            catch
            {
                return 0;
            }

        }

        /// <summary>
        /// An unparsable date yields the server's current local time, so a bad value looks like a
        /// fresh reading.
        /// </summary>
        private DateTime ParseToDateTime(string value)
        {
            try
            {
                return DateTime.Parse(value, CultureInfo.InvariantCulture);

            }
            catch
            {
                return DateTime.Now;
            }

        }
        /// <summary>
        /// Low, high and sky code go through ParseToInt and can hold int.MaxValue. The day, sky
        /// text and precipitation strings are stored as read.
        /// </summary>
        private List<WeatherForecast> GetWeatherForeCast(XmlNodeList foreCastNodes)
        {
            List<WeatherForecast> foreCasts = new List<WeatherForecast>();
            foreach (XmlNode foreCastNode in foreCastNodes)
            {
                int lowTemp = ParseToInt(foreCastNode.Attributes[LowTemperatureAttribute].Value);
                int highTemp = ParseToInt(foreCastNode.Attributes[HighTemperatureAttribute].Value);
                int skyCodeDay = ParseToInt(foreCastNode.Attributes[SkyCodeDayAttribute].Value);
                string skyCodeText = foreCastNode.Attributes[SkyCodeTextAttribute].Value;
                DateTime date = ParseToDateTime(foreCastNode.Attributes[DateAttribute].Value);
                string day = foreCastNode.Attributes[DayAttribute].Value;
                string percip = foreCastNode.Attributes[PrecipitationAttribute].Value;
                WeatherForecast foreCast = new WeatherForecast(lowTemp, highTemp, date, day, skyCodeDay,
                                                               skyCodeText, percip);
                foreCasts.Add(foreCast);

            }
            return foreCasts;
        }
        /// <summary>
        /// Uses the short location name attribute, not the full name. It calls the eight-argument
        /// constructor, whose parameter list begins with city and area rather than the code.
        /// </summary>
        private WeatherLocation GetWeatherLocation(XmlNode weatherNode, string weatherLocationCode)
        {
            string weatherLocationName = weatherNode.Attributes[LocationNameAttribute].Value;
            string zipCode = weatherNode.Attributes[ZipCodeAttribute].Value;
            double latitude = ParseToDouble(weatherNode.Attributes[LatitudeAttribute].Value);
            double longitude = ParseToDouble(weatherNode.Attributes[LongitudeAttribute].Value);
            double timeZone = ParseToDouble(weatherNode.Attributes[TimeZoneAttribute].Value);
            string city = GetCity(weatherLocationName);
            string area = GetArea(weatherLocationName);
            WeatherLocation weatherLocation = new WeatherLocation(city, area, weatherLocationCode,
                                                        weatherLocationName, zipCode,
                                                        longitude, latitude, timeZone);
            return weatherLocation;
        }

        /// <summary>
        /// The sky text and code are wrapped in a Sky with string.Empty as its image URL.
        /// </summary>
        private CurrentCondition GetCurrentCondition(XmlNode currentNode)
        {
            int temperature = ParseToInt(currentNode.Attributes[TemperatureAttribute].Value);
            int feelsLike = ParseToInt(currentNode.Attributes[FeelsLikeAttribute].Value);
            DateTime date = ParseToDateTime(currentNode.Attributes[DateAttribute].Value);
            string day = currentNode.Attributes[DayAttribute].Value;
            string observationPoint = currentNode.Attributes[ObservationPointAttribute].Value;
            int humidity = ParseToInt(currentNode.Attributes[HumidityAttribute].Value);
            int windSpeed = ParseToInt(currentNode.Attributes[WindSpeedAttribute].Value);
            string windDisplay = currentNode.Attributes[WindDisplayAttribute].Value;
            int skyCode = ParseToInt(currentNode.Attributes[SkyCodeAttribute].Value);
            string skyText = currentNode.Attributes[SkyTextAttribute].Value;
            string imageUrl = string.Empty;
            Sky skyCondition = GetSkyCondition(skyText, skyCode, imageUrl);
            CurrentCondition currentCondition = new CurrentCondition(temperature, feelsLike, date, day,
                                                                     observationPoint, humidity,
                                                                     windDisplay, windSpeed, skyCondition);
            return currentCondition;
        }

        private WeatherDataProvider GetWeatherDataProvider(XmlNode weatherNode)
        {
            string provider = weatherNode.Attributes[ProviderAttribute].Value;
            string attributionText = weatherNode.Attributes[AttributionTextAttribute].Value;
            string attribution = weatherNode.Attributes[AttributionAttribute].Value;
            string webSiteUrl = weatherNode.Attributes[WebSiteUrlAttribute].Value;
            // The constructor takes attribution before attributionText, and this call passes them
            // in that order.
            WeatherDataProvider weatherDataProvider = new WeatherDataProvider(provider, attribution, attributionText, webSiteUrl);
            return weatherDataProvider;
        }

        private Sky GetSkyCondition(string skyType, int skyCode, string imageUrl)
        {


            return new Sky(skyType, skyCode, imageUrl);


        }

        #endregion
    }
}
