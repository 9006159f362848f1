<%@ Control Language="C#" Inherits="Prirador.SharePoint.MiniCalendar.Exchange.Controls.ExchangeEditControl, Prirador.SharePoint.MiniCalendar" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="Exchange" Namespace="Prirador.SharePoint.Exchange" Assembly="Prirador.SharePoint.MiniCalendar" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
<asp:Label ID="SaveErrorMessage" runat="server" />
<asp:Panel ID="MeetingPanel" runat="server"></asp:Panel><br />
<asp:TextBox ID="TitleTextBox" runat="server" /><br />
<asp:TextBox ID="LocationTextBox" runat="server" /><br />
<SharePoint:DateTimeControl ID="StartTimeDateTime" runat="server" /><br />
<SharePoint:DateTimeControl ID="EndTimeDateTime" runat="server" /><br />
<SharePoint:InputFormTextBox ID="DescriptionTextBox" runat="server" /><br />
<asp:CheckBox ID="IsAllDayCkeckBox" runat="server" AutoPostBack="true" OnCheckedChanged="IsAllDayCkeckBox_CheckedChanged" /><br />
<asp:CheckBox ID="IsRecurringCheckBox" runat="server" AutoPostBack="true" OnCheckedChanged="IsRecurringCheckBox_CheckedChanged" /><br />
<asp:Label ID="CreatedLabel" runat="server" />
<asp:Label ID="OrganizerLabel" runat="server" />
<asp:Label ID="ModifiedLabel" runat="server" />
<asp:Label ID="RecurrenceDescriptionLabel" runat="server" />
<Exchange:ExchangeUserEntityEditor ID="RequiredUsers" runat="server" /><br />
<Exchange:ExchangeUserEntityEditor ID="OptionalUsers" runat="server" /><br />
<Exchange:ExchangeUserEntityEditor ID="ResourceUsers" runat="server" /><br />
<SharePoint:ToolBarButton ID="InviteButton" runat="server" OnClick="OnInviteButton_Click" /><br />
<SharePoint:ToolBarButton ID="OpenSeriesButton" runat="server" OnClick="OnSeriesButton_Click" /><br />
<SharePoint:ToolBarButton ID="DeleteItemButton" runat="server" OnClick="OnDeleteItemButton_Click" /><br />
<asp:Button ID="SaveButton" runat="server" OnCommand="SaveButton_Command" /><br />
<asp:Button ID="CancelButton" runat="server" OnCommand="CancelButton_Command" CausesValidation="false" /><br />
<asp:Button ID="SaveButton2" runat="server" OnCommand="SaveButton_Command" /><br />
<asp:Button ID="Button2" runat="server" OnCommand="CancelButton_Command" CausesValidation="false" /><br />
<table id="RecurrenceTable" runat="server"><tr><td></td></tr></table><br />
<asp:RadioButton ID="recurrencePatternType2" runat="server" GroupName="recurrencePattern" /><br />
<asp:RadioButton ID="recurrencePatternType3" runat="server" GroupName="recurrencePattern" /><br />
<asp:RadioButton ID="recurrencePatternType4" runat="server" GroupName="recurrencePattern" /><br />
<asp:RadioButton ID="recurrencePatternType5" runat="server" GroupName="recurrencePattern" /><br />
<asp:RadioButton ID="recurrencePatternType6" runat="server" GroupName="recurrencePattern" /><br />
<table><tr id="RecurrenceTr" runat="server"><td></td></tr></table><br />
<table id="RecurrenceInfoTable" runat="server"><tr><td></td></tr></table><br />
<asp:RadioButton ID="dailyRecurType0" runat="server" GroupName="daily" /><br />
<asp:RadioButton ID="dailyRecurType1" runat="server" GroupName="daily" /><br />
<asp:TextBox ID="daily_dayFrequency" runat="server" /><br />
<asp:CheckBoxList ID="weekly_multiDays" runat="server" RepeatDirection="Horizontal"><asp:ListItem Value="su">Sunday</asp:ListItem><asp:ListItem Value="mo">Monday</asp:ListItem><asp:ListItem Value="tu">Tuesday</asp:ListItem><asp:ListItem Value="we">Wednesday</asp:ListItem><asp:ListItem Value="th">Thursday</asp:ListItem><asp:ListItem Value="fr">Friday</asp:ListItem><asp:ListItem Value="sa">Saturday</asp:ListItem></asp:CheckBoxList><br />
<asp:TextBox ID="weekly_weekFrequency" runat="server" /><br />
<asp:RadioButton ID="monthlyRecurType0" runat="server" GroupName="monthly" /><br />
<asp:RadioButton ID="monthlyRecurType1" runat="server" GroupName="monthly" /><br />
<asp:TextBox ID="monthly_day" runat="server" /><br />
<asp:TextBox ID="monthly_monthFrequency" runat="server" /><br />
<asp:ListBox ID="monthlyByDay_weekOfMonth" runat="server" Rows="1"><asp:ListItem Value="First">First</asp:ListItem><asp:ListItem Value="Second">Second</asp:ListItem><asp:ListItem Value="Third">Third</asp:ListItem><asp:ListItem Value="Fourth">Fourth</asp:ListItem><asp:ListItem Value="Last">Last</asp:ListItem></asp:ListBox><br />
<asp:ListBox ID="monthlyByDay_day" runat="server" Rows="1"><asp:ListItem Value="Sunday">Sunday</asp:ListItem><asp:ListItem Value="Monday">Monday</asp:ListItem><asp:ListItem Value="Tuesday">Tuesday</asp:ListItem><asp:ListItem Value="Wednesday">Wednesday</asp:ListItem><asp:ListItem Value="Thursday">Thursday</asp:ListItem><asp:ListItem Value="Friday">Friday</asp:ListItem><asp:ListItem Value="Saturday">Saturday</asp:ListItem></asp:ListBox><br />
<asp:TextBox ID="monthlyByDay_monthFrequency" runat="server" /><br />
<asp:RadioButton ID="yearlyRecurType0" runat="server" GroupName="yearly" /><br />
<asp:ListBox ID="yearly_month" runat="server" Rows="1"><asp:ListItem Value="1">January</asp:ListItem><asp:ListItem Value="2">February</asp:ListItem><asp:ListItem Value="3">March</asp:ListItem><asp:ListItem Value="4">April</asp:ListItem><asp:ListItem Value="5">May</asp:ListItem><asp:ListItem Value="6">June</asp:ListItem><asp:ListItem Value="7">July</asp:ListItem><asp:ListItem Value="8">August</asp:ListItem><asp:ListItem Value="9">September</asp:ListItem><asp:ListItem Value="10">October</asp:ListItem><asp:ListItem Value="11">November</asp:ListItem><asp:ListItem Value="12">December</asp:ListItem></asp:ListBox><br />
<asp:TextBox ID="yearly_day" runat="server" /><br />
<asp:RadioButton ID="yearlyRecurType1" runat="server" GroupName="yearly" /><br />
<asp:ListBox ID="yearlyByDay_weekOfMonth" runat="server" Rows="1"><asp:ListItem Value="First">First</asp:ListItem><asp:ListItem Value="Second">Second</asp:ListItem><asp:ListItem Value="Third">Third</asp:ListItem><asp:ListItem Value="Fourth">Fourth</asp:ListItem><asp:ListItem Value="Last">Last</asp:ListItem></asp:ListBox><br />
<asp:ListBox ID="yearlyByDay_day" runat="server" Rows="1"><asp:ListItem Value="Sunday">Sunday</asp:ListItem><asp:ListItem Value="Monday">Monday</asp:ListItem><asp:ListItem Value="Tuesday">Tuesday</asp:ListItem><asp:ListItem Value="Wednesday">Wednesday</asp:ListItem><asp:ListItem Value="Thursday">Thursday</asp:ListItem><asp:ListItem Value="Friday">Friday</asp:ListItem><asp:ListItem Value="Saturday">Saturday</asp:ListItem></asp:ListBox><br />
<asp:ListBox ID="yearlyByDay_month" runat="server" Rows="1"><asp:ListItem Value="1">January</asp:ListItem><asp:ListItem Value="2">February</asp:ListItem><asp:ListItem Value="3">March</asp:ListItem><asp:ListItem Value="4">April</asp:ListItem><asp:ListItem Value="5">May</asp:ListItem><asp:ListItem Value="6">June</asp:ListItem><asp:ListItem Value="7">July</asp:ListItem><asp:ListItem Value="8">August</asp:ListItem><asp:ListItem Value="9">September</asp:ListItem><asp:ListItem Value="10">October</asp:ListItem><asp:ListItem Value="11">November</asp:ListItem><asp:ListItem Value="12">December</asp:ListItem></asp:ListBox><br />
<SharePoint:DateTimeControl ID="windowStart" runat="server" /><br />
<SharePoint:DateTimeControl ID="windowEnd" runat="server" /><br />
<asp:RadioButton ID="endDateRangeType0" runat="server" GroupName="endDateRange" /><br />
<asp:RadioButton ID="endDateRangeType1" runat="server" GroupName="endDateRange" /><br />
<asp:RadioButton ID="endDateRangeType2" runat="server" GroupName="endDateRange" /><br />
<asp:TextBox ID="repeatInstances" runat="server" /><br />
<asp:Literal ID="ltrRecurrenceTitle" runat="server" />
<asp:Literal ID="ltrOrganizerTitle" runat="server" />
<asp:Literal ID="ltrTOTitle" runat="server" />
<asp:Literal ID="ltrToSelectText" runat="server" />
<asp:Literal ID="ltrRequiredTitle" runat="server" />
<asp:Literal ID="ltrOptionalTitle" runat="server" />
<asp:Literal ID="ltrResourcesTitle" runat="server" />
<asp:Literal ID="ltrSubjectTitle" runat="server" />
<asp:Literal ID="ltrLocationTitle" runat="server" />
<asp:Literal ID="ltrStartTimeTitle" runat="server" />
<asp:Literal ID="ltrEndTimeTitle" runat="server" />
<asp:Literal ID="ltrDescriptionTitle" runat="server" />
<asp:Literal ID="ltrAllDayEventTitle" runat="server" />
<asp:Literal ID="ltrRecurrenceTitle2" runat="server" />
<div id="recurDailyDiv" style="display:none"></div><div id="recurWeeklyDiv" style="display:none"></div><div id="recurMonthlyDiv" style="display:none"></div><div id="recurYearlyDiv" style="display:none"></div>
