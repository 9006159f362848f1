/*
 * Forecast lengths of one, three or five days, valued 0, 1 and 2.
 */
namespace Prirador.ClockAndWeather.WebPart
{
    public enum ClockWeatherForecastType
    {
        Day1 = 0,
        Day3,
        Day5
    }
}
