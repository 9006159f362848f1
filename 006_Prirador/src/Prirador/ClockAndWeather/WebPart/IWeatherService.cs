using System.Collections.Generic;
using System.Web;

namespace Prirador.ClockAndWeather.WebPart
{
    /// <summary>
    /// Lookups for weather locations, current conditions and forecasts, each keyed by a
    /// WeatherLocation, a city and area, or a location code.
    /// </summary>
    public interface IWeatherService
    {
        /// <summary>
        /// Gets the weather locations.
        /// </summary>
        /// <param name="searchText">The search text.</param>
        /// <returns></returns>
        List<WeatherLocation> GetWeatherLocations(string searchText);

        /// <summary>
        /// Gets the weather condition.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <param name="degType"></param>
        /// <returns></returns>
        WeatherCondition GetWeatherCondition(WeatherLocation location, string degType);

        /// <summary>
        /// Gets the weather.
        /// </summary>
        /// <param name="city">The city.</param>
        /// <param name="area">The area.</param>
        /// <returns>A WeatherCondition object.</returns>
        WeatherCondition GetWeatherCondition(string city, string area, string degType);

        /// <summary>
        /// Gets the weather condition.
        /// </summary>
        /// <param name="locationCode">The location code.</param>
        /// <returns>A WeatherCondition object.</returns>
        WeatherCondition GetWeatherCondition(string locationCode, string degType);

        /// <summary>
        /// Gets the weather forecast.
        /// </summary>
        /// <param name="city">The city.</param>
        /// <param name="area">The area.</param>
        /// <returns>A list of WeatherForecast objects.</returns>
        List<WeatherForecast> GetWeatherForecast(string city, string area);

        /// <summary>
        /// Gets the weather forecast.
        /// </summary>
        /// <param name="locationCode">The location code.</param>
        /// <returns>A list of WeatherForecast objects.</returns>
        List<WeatherForecast> GetWeatherForecast(string locationCode);

        /// <summary>
        /// Gets the weather forecast.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <returns></returns>
        List<WeatherForecast> GetWeatherForecast(WeatherLocation location);
    }
}
