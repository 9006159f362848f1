/*
 * Selects between two modes: showing a clock or showing weather.
 */
namespace Prirador.ClockAndWeather
{
    public enum ClockAndWeatherMode { Clock, Weather }
}
