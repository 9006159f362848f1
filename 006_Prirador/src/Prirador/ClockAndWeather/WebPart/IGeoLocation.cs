/*
 * Contract for finding a location from an IP and getting a host address.
 */
namespace Prirador.ClockAndWeather.WebPart
{
    public interface IGeoLocation
    {
        string GetLocationByIp(string ip);
        string GetLocationByIp(string ip, bool getError);
        string GetServerIp();
    }
}
