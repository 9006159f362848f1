<%@ Control Language="C#" Inherits="Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates.TimescaleSettingsToolPartTemplate, Prirador.SharePoint.ResourceUtilization" %>
<%-- Plainest form: a label and a text box for each time scale's tier label format. --%>
<asp:Label ID="lblHoursTopTierLabelFormat" runat="server" AssociatedControlID="tbxHoursTopTierLabelFormat" Text="HoursTopTier" /> <asp:TextBox ID="tbxHoursTopTierLabelFormat" runat="server" /><br />
<asp:Label ID="lblHoursBottomTierLabelFormat" runat="server" AssociatedControlID="tbxHoursBottomTierLabelFormat" Text="HoursBottomTier" /> <asp:TextBox ID="tbxHoursBottomTierLabelFormat" runat="server" /><br />
<asp:Label ID="lblQuarterDaysTopTierLabelFormat" runat="server" AssociatedControlID="tbxQuarterDaysTopTierLabelFormat" Text="QuarterDaysTopTier" /> <asp:TextBox ID="tbxQuarterDaysTopTierLabelFormat" runat="server" /><br />
<asp:Label ID="lblQuarterDaysBottomTierLabelFormat" runat="server" AssociatedControlID="tbxQuarterDaysBottomTierLabelFormat" Text="QuarterDaysBottomTier" /> <asp:TextBox ID="tbxQuarterDaysBottomTierLabelFormat" runat="server" /><br />
<asp:Label ID="lblDaysTopTierLabelFormat" runat="server" AssociatedControlID="tbxDaysTopTierLabelFormat" Text="DaysTopTier" /> <asp:TextBox ID="tbxDaysTopTierLabelFormat" runat="server" /><br />
<asp:Label ID="lblDaysBottomTierLabelFormat" runat="server" AssociatedControlID="tbxDaysBottomTierLabelFormat" Text="DaysBottomTier" /> <asp:TextBox ID="tbxDaysBottomTierLabelFormat" runat="server" /><br />
<asp:Label ID="lblWeeksTopTierLabelFormat" runat="server" AssociatedControlID="tbxWeeksTopTierLabelFormat" Text="WeeksTopTier" /> <asp:TextBox ID="tbxWeeksTopTierLabelFormat" runat="server" /><br />
<asp:Label ID="lblWeeksBottomTierLabelFormat" runat="server" AssociatedControlID="tbxWeeksBottomTierLabelFormat" Text="WeeksBottomTier" /> <asp:TextBox ID="tbxWeeksBottomTierLabelFormat" runat="server" /><br />
<asp:CheckBox ID="cbShowWeekNumber" runat="server" Text="Show week number" /><br />
<asp:Label ID="lblThirdsOfMonthTopTierLabelFormat" runat="server" AssociatedControlID="tbxThirdsOfMonthTopTierLabelFormat" Text="ThirdsOfMonthTopTier" /> <asp:TextBox ID="tbxThirdsOfMonthTopTierLabelFormat" runat="server" /><br />
<asp:Label ID="lblMonthsBottomTierLabelFormat" runat="server" AssociatedControlID="tbxMonthsBottomTierLabelFormat" Text="MonthsBottomTier" /> <asp:TextBox ID="tbxMonthsBottomTierLabelFormat" runat="server" /><br />
<asp:Label ID="lblQuartersTopTierLabelFormat" runat="server" AssociatedControlID="tbxQuartersTopTierLabelFormat" Text="QuartersTopTier" /> <asp:TextBox ID="tbxQuartersTopTierLabelFormat" runat="server" /><br />
<asp:Label ID="lblHalfYearsTopTierLabelFormat" runat="server" AssociatedControlID="tbxHalfYearsTopTierLabelFormat" Text="HalfYearsTopTier" /> <asp:TextBox ID="tbxHalfYearsTopTierLabelFormat" runat="server" /><br />
