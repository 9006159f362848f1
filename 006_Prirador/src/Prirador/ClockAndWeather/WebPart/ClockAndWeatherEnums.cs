/*
 * Enumerations naming the options of the clock and weather code: temperature display, layout
 * direction, clock or weather mode, date and time format, sky condition and temperature unit.
 */
namespace Prirador.ClockAndWeather.WebPart
{
    public enum DegreeType
    {
	    Fahrenheit, Celsius, Both, None
    }

    public enum ClockAndWeatherAlign
    {
	    Horizontal, Vertical
    }

    public enum ClockAndWeatherMode
    {
	    Clock, Weather
    }

    public enum ClockDateTimeFormat
    {
	    ShortDate,
	    LongDate,
	    FullDateTimeShort,
	    FullDateTimeLong,
	    GeneralDateTimeShort,
	    GeneralDateTimeLong,
	    ShortTime,
	    LongTime,
	    CustomGeneralDDMMYY,
	    CustomGeneralMMDDYY,
	    CustomFullDDDMMMYY
    }

    public enum SkyType
    {
	    Clear,
	    Fair,
	    Rain,
	    Sunny,
	    Cloudy,
	    PartlyCloudy,
	    MostlyCloudy,
	    NotAvailable
    }
    
    /// <summary>
    /// Unlike DegreeType, this has only two values and no combined or hidden option.
    /// </summary>
    public enum TemperatureUnit
    {
        Celcius,
        Fahrenaheit
    }
}
