/// <summary>
/// Pairs an integer ID and a display name with a Windows system time zone id.
/// </summary>
internal class TimeZoneEntry
{
    public int ID { get; set; }
    public string Name { get; set; }
    public string SystemTimeZoneId { get; set; }
}
