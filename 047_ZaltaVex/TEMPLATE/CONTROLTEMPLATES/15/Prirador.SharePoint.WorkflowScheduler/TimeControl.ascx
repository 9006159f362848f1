<%@ Control Language="C#" Inherits="Prirador.SharePoint.WorkflowScheduler.TimeControl, Prirador.SharePoint.WorkflowScheduler" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: the timer type and, per type, its start time and hour/day/week/month choices (the code adds the check boxes). --%>
<asp:DropDownList ID="ddlTimeTriggerType" AutoPostBack="true" runat="server" />
<asp:Panel ID="pnlHourly" runat="server">
  <asp:Label ID="lblHourlyStart" runat="server" /> <SharePoint:DateTimeControl ID="dtcHourlyStart" runat="server" />
  <asp:Panel ID="pnlHourlyHours" runat="server" /> <asp:Label ID="errHourlyHours" ForeColor="Red" runat="server" />
</asp:Panel>
<asp:Panel ID="pnlDaily" runat="server">
  <asp:Label ID="lblDailyStart" runat="server" /> <SharePoint:DateTimeControl ID="dtcDailyStart" runat="server" />
  <asp:Label ID="lblDailyRecur" runat="server" /> <asp:TextBox ID="tbxDailyRecur" runat="server" /> <asp:Label ID="lblDailyDays" runat="server" />
  <asp:Label ID="errDailyRecur" ForeColor="Red" runat="server" />
</asp:Panel>
<asp:Panel ID="pnlWeekly" runat="server">
  <asp:Label ID="lblWeeklyStart" runat="server" /> <SharePoint:DateTimeControl ID="dtcWeeklyStart" runat="server" />
  <asp:Label ID="lblWeeklyRecur" runat="server" /> <asp:TextBox ID="tbxWeeklyRecur" runat="server" /> <asp:Label ID="errWeeklyRecur" ForeColor="Red" runat="server" />
  <asp:Label ID="lblWeeklyWeeksOn" runat="server" /> <asp:Panel ID="pnlWeeklyDays" runat="server" /> <asp:Label ID="errWeeklyDays" ForeColor="Red" runat="server" />
</asp:Panel>
<asp:Panel ID="pnlMonthly" runat="server">
  <asp:Label ID="lblMonthlyStart" runat="server" /> <SharePoint:DateTimeControl ID="dtcMonthlyStart" runat="server" />
  <asp:Label ID="lblMonthlyMonths" runat="server" /> <asp:Panel ID="pnlMonthlyMonths" runat="server" /> <asp:Label ID="errMonthlyMonths" ForeColor="Red" runat="server" />
  <asp:RadioButton ID="rbtnMonthlyDays" GroupName="Monthly" Checked="true" AutoPostBack="true" runat="server" />
  <asp:Panel ID="pnlMonthlyDays" runat="server" /> <asp:Label ID="errMonthlyDays" ForeColor="Red" runat="server" />
  <asp:RadioButton ID="rbtnMonthlyOn" GroupName="Monthly" AutoPostBack="true" runat="server" />
  <asp:Panel ID="pnlMonthlyOnPosition" runat="server"><asp:CheckBoxList ID="cblMonthlyOn" RepeatDirection="Horizontal" runat="server" /></asp:Panel>
  <asp:Label ID="errMonthlyOn" ForeColor="Red" runat="server" />
  <asp:Panel ID="pnlMonthlyOnDays" runat="server" /> <asp:Label ID="errMonthlyOnDays" ForeColor="Red" runat="server" />
</asp:Panel>
<asp:Panel ID="pnlOneTime" runat="server">
  <asp:Label ID="lblOneTimeStart" runat="server" /> <SharePoint:DateTimeControl ID="dtcOneTimeStart" runat="server" />
</asp:Panel>
