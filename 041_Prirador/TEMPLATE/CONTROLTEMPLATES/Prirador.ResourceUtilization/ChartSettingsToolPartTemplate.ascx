<%@ Control Language="C#" Inherits="Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates.ChartSettingsToolPartTemplate, Prirador.SharePoint.ResourceUtilization" %>
<%@ Register TagPrefix="ru" TagName="ColorPicker" Src="~/_controltemplates/Prirador.ResourceUtilization/ColorPicker.ascx" %>
<%-- Plainest form: the controls the code-behind names; the code fills the time scale, scroll and paging drop-downs. --%>
<asp:Label ID="lblGanttWidth" runat="server" Text="Width" /> <asp:TextBox ID="txbGanttWidth" runat="server" /><br />
<asp:Label ID="lblGanttHeight" runat="server" Text="Height" /> <asp:TextBox ID="txbGanttHeight" runat="server" /><br />
<asp:Label ID="lblSplitterPosition" runat="server" Text="Splitter position (%)" /> <asp:TextBox ID="txbSplitterPosition" runat="server" /><br />
<asp:Label ID="lblDefaultTimeScale" runat="server" Text="Default time scale" /> <asp:DropDownList ID="ddlDefaultTimeScale" runat="server" /><br />
<asp:Label ID="lblStopExpandLevel" runat="server" Text="Expand to level" /> <asp:TextBox ID="txbStopExpandLevel" runat="server" /><br />
Task color <ru:ColorPicker ID="cpTaskColor" runat="server" /><br />
Progress bar color <ru:ColorPicker ID="cpProgressBarColor" runat="server" /><br />
Summary color <ru:ColorPicker ID="cpSummaryColor" runat="server" /><br />
Milestone color <ru:ColorPicker ID="cpMilestoneColor" runat="server" /><br />
First day of week <asp:DropDownList ID="ddlFirstDayOfWeek" runat="server">
  <asp:ListItem Value="-1" Text="[Regional settings]" /><asp:ListItem Value="0" Text="Sunday" /><asp:ListItem Value="1" Text="Monday" /><asp:ListItem Value="2" Text="Tuesday" />
  <asp:ListItem Value="3" Text="Wednesday" /><asp:ListItem Value="4" Text="Thursday" /><asp:ListItem Value="5" Text="Friday" /><asp:ListItem Value="6" Text="Saturday" />
</asp:DropDownList><br />
First week of year <asp:DropDownList ID="ddlFirstWeekOfYear" runat="server">
  <asp:ListItem Value="-1" Text="[Regional settings]" /><asp:ListItem Value="0" Text="Starts on Jan 1" /><asp:ListItem Value="1" Text="First full week" /><asp:ListItem Value="2" Text="First four-day week" />
</asp:DropDownList><br />
<asp:CheckBox ID="cbShowWeekNumbers" runat="server" Text="Show week numbers" /><br />
<asp:CheckBox ID="cbShowFindAndFilterPanel" runat="server" Text="Show find and filter panel" /><br />
Scroll to task <asp:DropDownList ID="ddlScrollToTask" runat="server" /><br />
Yellow threshold <asp:TextBox ID="tbYellowThreshold" runat="server" Columns="3" /><br />
Red threshold <asp:TextBox ID="tbRedThreshold" runat="server" Columns="3" /><br />
<asp:CheckBox ID="cbShowLegend" runat="server" Text="Show legend" /><br />
<asp:CheckBox ID="cbGradientTaskColor" runat="server" Text="Gradient task color" /><br />
<asp:CheckBox ID="cbShowHLines" runat="server" Text="Show horizontal lines" /><br />
<asp:CheckBox ID="cbShowPrintButton" runat="server" Text="Show print button" /><br />
View width (px) <asp:TextBox ID="txbGanttViewWidth" runat="server" /><br />
Paging <asp:DropDownList ID="ddlPaginMode" runat="server" /><br />
Fit date interval <asp:DropDownList ID="ddlFitDateInterval" runat="server">
  <asp:ListItem Value="0" Text="None" /><asp:ListItem Value="1" Text="Day" /><asp:ListItem Value="2" Text="Week" /><asp:ListItem Value="3" Text="Month" /><asp:ListItem Value="4" Text="Quarter" /><asp:ListItem Value="5" Text="Year" />
</asp:DropDownList>
