/*
 * Implements IClockService by computing times from a numeric offset only; the country, city/area
 * and location-code lookups throw. The members are explicit interface implementations, reachable
 * only through an IClockService reference.
 */
using System;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;
using System.Web.UI;

namespace Prirador.ClockAndWeather.WebPart
{
    public class MsnClockService :IClockService
    {
        #region IClockService Members

        DateTime IClockService.GetCurrentTimeFromTimeZone(double timeZone)
        {
            // Converts the local current time to UTC and adds the offset in hours, so 5.5 gives
            // UTC plus 5 hours 30 minutes.
            return TimeZone.CurrentTimeZone.ToUniversalTime(DateTime.Now).AddHours(timeZone);
        }

        DateTime IClockService.GetCurrentTimeFromCountry(string country)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        DateTime IClockService.GetCurrentTimeFromCityArea(string city, string area)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        DateTime IClockService.GetCurrentTimeFromCode(string locationCode)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }
}
