/*
 * Forwards every IGeoLocation call to a FreeGeoLocation created in the constructor, so the
 * provider in use is chosen in this one place and callers see no difference.
 */
namespace Prirador.ClockAndWeather.WebPart
{
    public class GetLocationWrapper : IGeoLocation
    {
        private IGeoLocation geoLocation;
        public GetLocationWrapper()
        {
            geoLocation = new FreeGeoLocation();
        }
        public string GetLocationByIp(string ip)
        {
            return geoLocation.GetLocationByIp(ip);
        }

        #region IGeoLocation Members

        public string GetServerIp()
        {
            return geoLocation.GetServerIp();
        }

        #endregion

        #region IGeoLocation Members

        public string GetLocationByIp(string ip, bool getError)
        {
            return geoLocation.GetLocationByIp(ip, getError);
        }

        #endregion
    }
}
