/*
 * A two-value temperature unit, separate from DegreeType, which also allows both scales or none.
 */
namespace Prirador.ClockAndWeather
{
    public enum TemperatureUnit { Celcius, Fahrenaheit }
}
