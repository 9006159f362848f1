/*
 * Enumerates three alignment choices: horizontal, vertical, and vertical on one line.
 */
namespace Prirador.ClockAndWeather
{
    public enum ClockAndWeatherAlign { Horizontal, Vertical, Vertical1Line }
}
