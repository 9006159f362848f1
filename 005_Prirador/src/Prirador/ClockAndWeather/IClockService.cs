/*
 * Defines a contract that returns the current time for a location given in one of four ways: a
 * zone offset, a country, a city and area, or a code.
 */
using System;

namespace Prirador.ClockAndWeather
{
    public interface IClockService
    {
        DateTime GetCurrentTimeFromTimeZone(double timeZone);
        DateTime GetCurrentTimeFromCountry(string country);
        DateTime GetCurrentTimeFromCityArea(string city, string area);
        DateTime GetCurrentTimeFromCode(string locationCode);
    }
}
