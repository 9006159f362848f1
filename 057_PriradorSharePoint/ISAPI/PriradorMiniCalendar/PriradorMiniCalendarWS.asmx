<%@ WebService Language="C#" Class="Prirador.SharePoint.MiniCalendar.PriradorMiniCalendarWS, Prirador.SharePoint.MiniCalendar" %>
