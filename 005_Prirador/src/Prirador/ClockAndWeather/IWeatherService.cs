/*
 * Defines a contract for weather lookup: search for matching locations, then fetch current
 * conditions or forecasts by location object, by city and area, or by code.
 */
using System.Collections.Generic;

namespace Prirador.ClockAndWeather
{
	public interface IWeatherService
	{
        List<WeatherLocation> GetWeatherLocations(string searchText);
        /// <summary>
        /// Each condition overload takes the degree type as a plain string rather than the
        /// DegreeType enum.
        /// </summary>
        WeatherCondition GetWeatherCondition(WeatherLocation location, string degType);
        WeatherCondition GetWeatherCondition(string city, string area, string degType);
        WeatherCondition GetWeatherCondition(string locationCode, string degType);
        List<WeatherForecast> GetWeatherForecast(string city, string area);
        List<WeatherForecast> GetWeatherForecast(string locationCode);
        List<WeatherForecast> GetWeatherForecast(WeatherLocation location);
	}
}
