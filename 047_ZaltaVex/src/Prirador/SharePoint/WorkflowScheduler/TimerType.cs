/*
 * Declares two timer scheduling enums, day positions First to Last and timer kinds Daily to
 * Hourly, each numbered from 0.
 */
namespace Prirador.SharePoint.WorkflowScheduler
{
    public enum DayPositionEnum
    {
        First,
        Second,
        Third,
        Fourth,
        Last,
    }

    public enum TimerType
    {
        Daily,
        Weekly,
        Monthly,
        OneTime,
        Hourly,
    };
}
