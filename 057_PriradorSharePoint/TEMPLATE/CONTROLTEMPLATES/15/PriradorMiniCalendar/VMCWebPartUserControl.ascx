<%@ Control Language="C#" Inherits="Prirador.SharePoint.MiniCalendar.VMCWebPartUserControl, Prirador.SharePoint.MiniCalendar" %>
<%-- The calendar is drawn by the control itself (VMCWebPartUserControl.Render). --%>
