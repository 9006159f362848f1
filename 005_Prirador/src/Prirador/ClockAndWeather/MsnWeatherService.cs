/*
 * Queries a weather feed over HTTP and maps its XML into the program's weather types.
 * GetWeatherLocations searches by text and turns each weather element into a WeatherLocation.
 * GetWeatherCondition fetches one location code and builds a WeatherCondition from the location,
 * current-condition, provider and forecast elements. Every IWeatherService member is implemented
 * explicitly, so the methods are reached only through that interface. Attribute values are parsed
 * by GetInt, GetDouble and GetDateTime, which return a fixed fallback instead of throwing, but a
 * missing attribute raises NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;

namespace Prirador.ClockAndWeather
{
    /// <summary>
    /// Weather service backed by the MSN weather feed.
    /// </summary>
    public class MsnWeatherService : IWeatherService
    {
        // The weather service the code names is not called: the setting gives the stand-in's address (stubs/WeatherServer).
        private static readonly string WeatherServiceUrl = (System.Configuration.ConfigurationManager.AppSettings["Prirador.ClockAndWeather.Services"] ?? "http://127.0.0.1:8092");
        /// <summary>
        /// These XPath paths are relative to the document, so the root element must be weatherdata.
        /// </summary>
        private const string WeatherNodeName = "weatherdata/weather";
        private const string WeatherCurrentConditionNodeName = "weatherdata/weather/current";
        private const string WeatherForecastNodeName = "weatherdata/weather/forecast";
        /// <summary>
        /// Attribute names read from the feed's elements. The lookups are case-sensitive.
        /// </summary>
        private const string WeatherAttrLocationCode = "weatherlocationcode";
        private const string WeatherAttrLocationName = "weatherlocationname";
        private const string WeatherAttrProviderUrl = "url";
        private const string WeatherAttrProviderLongitude = "long";
        private const string WeatherAttrProviderLatitude = "lat";
        private const string WeatherAttrProviderTimezone = "timezone";
        private const string WeatherAttrProvider = "provider";
        private const string WeatherAttrAttribution = "attribution";
        private const string WeatherAttrAttribution2 = "attribution2";
        private const string WeatherAttrTemperature = "temperature";
        private const string WeatherAttrSkyCode = "skycode";
        private const string WeatherAttrSkyText = "skytext";
        private const string WeatherAttrDate = "date";
        private const string WeatherAttrDay = "day";
        private const string WeatherAttrObservationPoint = "observationpoint";
        private const string WeatherAttrFeelsLike = "feelslike";
        private const string WeatherAttrHumidity = "humidity";
        private const string WeatherAttrWindSpeed = "windspeed";
        private const string WeatherAttrWindDisplay = "winddisplay";
        private const string WeatherAttrLow = "low";
        private const string WeatherAttrHigh = "high";
        private const string WeatherAttrSkyCodeDay = "skycodeday";
        private const string WeatherAttrSkyTextDay = "skytextday";
        private const string WeatherAttrPrecip = "precip";

        List<WeatherLocation> IWeatherService.GetWeatherLocations(string serchString)
        {
            // Requests Fahrenheit values with the en-US culture. The search text is appended as
            // given, without URL encoding.
            var url = WeatherServiceUrl + "/data.aspx?weadegreetype=F&culture=en-US&weasearchstr=";
            var request = new DataRequester(url + serchString);
            // GetXmlData returns null when the body is not XML, and SelectNodes on that null then
            // throws NullReferenceException.
            var doc = request.GetXmlData();
            var result = new List<WeatherLocation>();
            var nodes = doc.SelectNodes(WeatherNodeName);
            // Each weather element yields one location, so a search with no matches gives an empty
            // list.
            foreach (XmlNode node in nodes)
            {
                var r = node.Attributes[WeatherAttrLocationName].Value;
                var code = node.Attributes[WeatherAttrLocationCode].Value;
                // A name of "Seattle, WA" splits into the city "Seattle" and the country "WA".
                var city = CutLocation(r);
                var country = CutCountry(r);
                var loc = new WeatherLocation(code, city, country, r);
                result.Add(loc);
            }
            return result;
        }

        WeatherCondition IWeatherService.GetWeatherCondition(string code, string tempCelCel, string tempFarCel)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        WeatherCondition IWeatherService.GetWeatherCondition(WeatherLocation loc, string scaleType)
        {
            var code = loc.WeatherLocationCode;
            // Calls through the interface because the code overload is an explicit member and
            // cannot be called by name on this.
            return ((IWeatherService)this).GetWeatherCondition(code, scaleType);
        }

        WeatherCondition IWeatherService.GetWeatherCondition(string code, string scaleType)
        {
            // Requests Celsius values (degree type C) for the given code.
            var request = new DataRequester(WeatherServiceUrl + "/data.aspx?wealocations=" + code + "&weadegreetype=C");
            var doc = request.GetXmlData();
            // A non-XML body becomes an exception whose message is the raw body.
            if (doc == null)
            {
                throw new Exception(request.ErrorMessage);
            }
            // Only the first weather element is mapped, and it supplies both the location and the
            // provider.
            var weatherNode = doc.SelectSingleNode(WeatherNodeName);
            var weatherLocation = MapLocation(weatherNode, code);
            var currentConditionNode = doc.SelectSingleNode(WeatherCurrentConditionNodeName);
            var currentCondition = MapCurrentCondition(currentConditionNode);
            var weatherDataProvider = MapProvider(weatherNode);
            // Every forecast element in the document is mapped, in document order.
            var forecastNodes = doc.SelectNodes(WeatherForecastNodeName);
            var weatherForecasts = MapForecast(forecastNodes);
            WeatherCondition weatherCondition = new WeatherCondition(weatherLocation, currentCondition, weatherDataProvider, weatherForecasts);
            return weatherCondition;
        }

        List<WeatherForecast> IWeatherService.GetWeatherForecast(WeatherLocation loc)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        List<WeatherForecast> IWeatherService.GetWeatherForecast(string cityCode, string countryCode)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        List<WeatherForecast> IWeatherService.GetWeatherForecast(string code)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        private string CutLocation(string fullLocationName)
        {
            // Returns the text before the first comma, or the whole text when there is no comma.
            if (fullLocationName.IndexOf(",", StringComparison.Ordinal) >= 0)
            {
                return fullLocationName.Substring(0, fullLocationName.IndexOf(",", StringComparison.Ordinal));
            }
            return fullLocationName;
        }

        private string CutCountry(string fullLocationName)
        {
            // Skips the comma and the character after it, so "Paris, France" gives "France" but
            // "Paris,France" gives "rance". A trailing comma, as in "Paris,", puts the start at 7,
            // past the length of 6, and Substring throws.
            if (fullLocationName.IndexOf(",", StringComparison.Ordinal) >= 0)
            {
                return fullLocationName.Substring(fullLocationName.IndexOf(",", StringComparison.Ordinal) + 2);
            }
            return fullLocationName;
        }

        private int GetInt(string myString)
        {
            try
            {
                // Parses with the current culture. Any failure, including empty or null text,
                // returns int.MaxValue rather than 0.
                return int.Parse(myString);
            }
            catch
            {
                return int.MaxValue;
            }
        }

        private double GetDouble(string myString)
        {
            try
            {
                // Parses with the invariant culture, so "47.6" reads the same on every server. A
                // failure gives 0.0.
                return double.Parse(myString, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0.0;
            }
        }

        private DateTime GetDateTime(string myString)
        {
            try
            {
                // Parses with the invariant culture. A date that cannot be parsed falls back to
                // the server's current local time.
                return DateTime.Parse(myString, CultureInfo.InvariantCulture);
            }
            catch
            {
                return DateTime.Now;
            }
        }

        private List<WeatherForecast> MapForecast(XmlNodeList forecastNodes)
        {
            var weatherForecast = new List<WeatherForecast>();
            // The enumerator walks the nodes in document order, so an empty list yields no
            // forecasts.
            var enumerator = forecastNodes.GetEnumerator();
            if (enumerator != null)
                while (enumerator.MoveNext())
                {
                    var node = (XmlNode)enumerator.Current;
                    // Each forecast element must carry low, high, skycodeday, skytextday, date,
                    // day and precip; a missing one makes .Value throw.
                    var low = GetInt(node.Attributes[WeatherAttrLow].Value);
                    var high = GetInt(node.Attributes[WeatherAttrHigh].Value);
                    var skyCode = GetInt(node.Attributes[WeatherAttrSkyCodeDay].Value);
                    var skyText = node.Attributes[WeatherAttrSkyTextDay].Value;
                    var date = GetDateTime(node.Attributes[WeatherAttrDate].Value);
                    var day = node.Attributes[WeatherAttrDay].Value;
                    var precip = node.Attributes[WeatherAttrPrecip].Value;
                    var item = new WeatherForecast(low, high, date, day, skyCode, skyText, precip);
                    weatherForecast.Add(item);
                }
            return weatherForecast;
        }

        private WeatherLocation MapLocation(XmlNode weatherNode, string code)
        {
            var fullLocationName = weatherNode.Attributes[WeatherAttrLocationName].Value;
            var latitude = GetDouble(weatherNode.Attributes[WeatherAttrProviderLatitude].Value);
            var longitude = GetDouble(weatherNode.Attributes[WeatherAttrProviderLongitude].Value);
            // The timezone attribute is read as an hour offset from GMT, so "-8" becomes -8.0.
            var offsetFromGmt = GetDouble(weatherNode.Attributes[WeatherAttrProviderTimezone].Value);
            var city = CutLocation(fullLocationName);
            var country = CutCountry(fullLocationName);
            // The location's code is the code that was passed in, not a value read from the XML.
            var loc = new WeatherLocation(city, country, code, fullLocationName, longitude,  latitude, offsetFromGmt);
            return loc;
        }

        private CurrentCondition MapCurrentCondition(XmlNode currentWeatherNode)
        {
            // Numeric fields go through GetInt, so an unparsable temperature becomes int.MaxValue.
            var currTemp = GetInt(currentWeatherNode.Attributes[WeatherAttrTemperature].Value);
            var currFeelsLike = GetInt(currentWeatherNode.Attributes[WeatherAttrFeelsLike].Value);
            var date = GetDateTime(currentWeatherNode.Attributes[WeatherAttrDate].Value);
            var day = currentWeatherNode.Attributes[WeatherAttrDay].Value;
            var observationPoint = currentWeatherNode.Attributes[WeatherAttrObservationPoint].Value;
            var humidity = GetInt(currentWeatherNode.Attributes[WeatherAttrHumidity].Value);
            var windSpeed = GetInt(currentWeatherNode.Attributes[WeatherAttrWindSpeed].Value);
            var windDisplay = currentWeatherNode.Attributes[WeatherAttrWindDisplay].Value;
            var skyCode = GetInt(currentWeatherNode.Attributes[WeatherAttrSkyCode].Value);
            var skyText = currentWeatherNode.Attributes[WeatherAttrSkyText].Value;
            // The sky's third value is always empty here; only the text and the code come from the
            // feed.
            var skyInfo = string.Empty;

            var skyObj = MapSky(skyText, skyCode, skyInfo);
            var result = new CurrentCondition(currTemp, currFeelsLike, date, day, observationPoint, humidity, windDisplay, windSpeed, skyObj);
            return result;
        }

        private WeatherDataProvider MapProvider(XmlNode node)
        {
            var provider = node.Attributes[WeatherAttrProvider].Value;
            var attribution = node.Attributes[WeatherAttrAttribution].Value;
            var attribution2 = node.Attributes[WeatherAttrAttribution2].Value;
            var url = node.Attributes[WeatherAttrProviderUrl].Value;
            // attribution2 is passed ahead of attribution in this constructor call.
            var weatherDataProvider = new WeatherDataProvider(provider, attribution2, attribution, url);
            return weatherDataProvider;
        }

        private Sky MapSky(string skyInfo, int skyCode, string skyData)
        {
            // Passes its arguments through unchanged and in the same order.
            return new Sky(skyInfo, skyCode, skyData);
           
        }
    }
}
