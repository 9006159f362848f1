/*
 * Picks which temperature scales to show: Fahrenheit, Celsius, both, or none.
 */
namespace Prirador.ClockAndWeather
{
    public enum DegreeType { Fahrenheit, Celsius, Both, None }
}
