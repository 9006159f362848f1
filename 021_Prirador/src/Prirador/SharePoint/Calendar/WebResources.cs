using System.Web.UI;

// The client scripts the views ask the ScriptManager for: one plain script (Resources/PriradorCalendar.js) under each name.
[assembly: WebResource("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_EventBar.js", "text/javascript")]
[assembly: WebResource("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_EventBarMultiSource.js", "text/javascript")]
[assembly: WebResource("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_EventsManager.js", "text/javascript")]
[assembly: WebResource("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_EventsManagerMultiSource.js", "text/javascript")]
[assembly: WebResource("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_Month.js", "text/javascript")]
[assembly: WebResource("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_MultiDay.js", "text/javascript")]
[assembly: WebResource("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_MultiSource.js", "text/javascript")]
[assembly: WebResource("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_Task.js", "text/javascript")]
[assembly: WebResource("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_Year.js", "text/javascript")]
