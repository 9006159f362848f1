/*
 * Lists eleven date and time format choices: standard short and long patterns, plus three custom
 * orderings of day, month and year.
 */
namespace Prirador.ClockAndWeather
{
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
}
