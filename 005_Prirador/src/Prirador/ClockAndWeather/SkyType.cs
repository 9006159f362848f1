/*
 * Lists the sky conditions a weather reading can report, with NotAvailable as a separate value.
 */
namespace Prirador.ClockAndWeather
{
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
}
