/*
 * Reminder stages that rise in number, from None at 0 to Expired at 4.
 */
namespace Prirador.Licensing
{
    internal enum ReminderLevel
    {
        None = 0,
        OneWeek = 1,
        ThreeDays = 2,
        OneDay = 3,
        Expired = 4,
    }
}
