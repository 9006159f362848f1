<%@ Control Language="C#" Inherits="Prirador.SharePoint.Calendar.Templates.CalendarTemplateBase, Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="cal" Namespace="Prirador.SharePoint.Calendar" Assembly="Prirador.SharePoint.Calendar" %>
<%-- Plainest form: the calendar control, its events from the Calendar's data service. --%>
<cal:PriradorSharepointCalendar ID="CalendarCtrl" runat="server">
  <DataSource EventsWebServicePath="/_vti_bin/Prirador.Calendar/DataService.asmx" EventsWebServiceFullName="Prirador.SharePoint.Calendar.DataSources.DataService" />
</cal:PriradorSharepointCalendar>
