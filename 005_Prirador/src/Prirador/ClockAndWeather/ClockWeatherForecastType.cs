/*
 * Chooses how many days a forecast covers: one, three or five.
 */
namespace Prirador.ClockAndWeather
{
    public enum ClockWeatherForecastType { Day1, Day3, Day5 }
}
