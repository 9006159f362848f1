<%@ Control Language="C#" Inherits="Prirador.SharePoint.MiniCalendar.SettingsToolpartTemplate, Prirador.SharePoint.MiniCalendar" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
<asp:Literal ID="ltNumberOfRows" runat="server" />
<asp:TextBox ID="tbNumberOfRows" runat="server" /><br />
<asp:Literal ID="ltNumberOfCols" runat="server" />
<asp:TextBox ID="tbNumberOfCols" runat="server" /><br />
<asp:Literal ID="ltCellWidth" runat="server" />
<asp:TextBox ID="tbCellWidth" runat="server" /><br />
<asp:Literal ID="ltCellHeight" runat="server" />
<asp:TextBox ID="tbCellHeight" runat="server" /><br />
<asp:CheckBox ID="cbShowWeekNumbers" runat="server" /><br />
<asp:CheckBox ID="cbShowDataSourceLegend" runat="server" /><br />
<asp:CheckBox ID="cbExpandEventsForSelectedDate" runat="server" /><br />
<asp:CheckBox ID="cbExpandEventsOnClick" runat="server" /><br />
<asp:CheckBox ID="cbNoLinksOnCalendarDates" runat="server" /><br />
<asp:CheckBox ID="cbHideOrdinalEventIndex" runat="server" /><br />
<asp:CheckBox ID="cbDisplayStartTimeInLightPopup" runat="server" AutoPostBack="true" /><br />
<asp:CheckBox ID="cbDisplayEventEndTime" runat="server" /><br />
<asp:Literal ID="ltNavigationButtons" runat="server" />
<asp:DropDownList ID="ddlNavigationButtons" runat="server" /><br />
<asp:Literal ID="ltLocalization" runat="server" />
<asp:DropDownList ID="ddlLocalization" runat="server" /><br />
<asp:Literal ID="ltCalendarTheme" runat="server" />
<asp:DropDownList ID="ddlCalendarTheme" runat="server" /><br />
<asp:Literal ID="ltEventTimeSettings" runat="server" />
<asp:Literal ID="ltTimeFormat" runat="server" />
<asp:TextBox ID="tbTimeFormat" runat="server" /><br />
<asp:Literal ID="ltDateFormat" runat="server" />
<asp:TextBox ID="tbDateFormat" runat="server" /><br />
