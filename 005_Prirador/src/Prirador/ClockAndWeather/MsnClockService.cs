/*
 * Supplies times for the clock through IClockService as explicit interface members, so callers
 * must hold an IClockService reference.
 */
using System;

namespace Prirador.ClockAndWeather
{
    public class MsnClockService : IClockService
    {
       
		DateTime IClockService.GetCurrentTimeFromTimeZone(double offsetFromGmt)
        {
            // Converts local now to UTC and then adds the offset in hours, so an offset of 5.5 at
            // 12:00 UTC gives 17:30.
            return TimeZone.CurrentTimeZone.ToUniversalTime(DateTime.Now).AddHours(offsetFromGmt);
        }

        DateTime IClockService.GetCurrentTimeFromCountry(string country)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        DateTime IClockService.GetCurrentTimeFromCityArea(string country, string area)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        DateTime IClockService.GetCurrentTimeFromCode(string code)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
