using System;

namespace Prirador.ClockAndWeather.WebPart
{
    /// <summary>
    /// Lookups of the current local time, keyed by a numeric time zone, a country, a city and area,
    /// or a location code.
    /// </summary>
    public interface IClockService
    {
        /// <summary>
        /// Gets the current time from time zone.
        /// </summary>
        /// <param name="timeZone">The time zone.</param>
        /// <returns></returns>
        DateTime GetCurrentTimeFromTimeZone(double timeZone);
        /// <summary>
        /// Gets the current time from country.
        /// </summary>
        /// <param name="country">The country.</param>
        /// <returns></returns>
        DateTime GetCurrentTimeFromCountry(string country);
        /// <summary>
        /// Gets the current time from city area.
        /// </summary>
        /// <param name="city">The city.</param>
        /// <param name="area">The area.</param>
        /// <returns></returns>
        DateTime GetCurrentTimeFromCityArea(string city, string area);
        /// <summary>
        /// Gets the current time from code.
        /// </summary>
        /// <param name="locationCode">The location code.</param>
        /// <returns></returns>
        DateTime GetCurrentTimeFromCode(string locationCode);
    }
}
