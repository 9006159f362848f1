/*
 * Defines a contract for resolving a location from an IP address and for reporting the server's
 * IP.
 */
namespace Prirador.ClockAndWeather
{
	public interface IGeoLocation
	{
        string GetLocationByIp(string ip);
        string GetLocationByIp(string ip, bool getError);
        string GetServerIp();
	}
}
