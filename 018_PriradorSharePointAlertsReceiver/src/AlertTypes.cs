namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>Channel kinds, named as the communications list's ProviderType column holds them.</summary>
    public enum CommunicationType { SMTP, SMS, Clickatell, OMS, XMPP, HTTP }

    /// <summary>Change kinds, named as the pending list's alert type column holds them.</summary>
    public enum PriradorAlertType { Added, Deleting, Modified, AttachAdded, Reminding, AttachDeleted }

    /// <summary>Relative-date codes that CamlQueryResolver turns into dates.</summary>
    public enum DateNumber { Today = 1, Yesterday, Tomorrow, WeekStart, WeekEnd, NextWeekStart, NextWeekEnd, MonthStart, MonthEnd, NextMonthStart, NextMonthEnd, YearStart, YearEnd }
}
