<%@ Control Language="C#" Inherits="Prirador.SharePoint.Calendar.Templates.CalendarTaskToolPartTemplate, Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="cal" Namespace="Prirador.SharePoint.Calendar.Templates" Assembly="Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="uc" TagName="ColorPicker" Src="~/_controltemplates/15/Prirador.Calendar/ColorPicker.ascx" %>
<%-- Plainest form: the controls the code-behind uses. --%>
<asp:CheckBox ID="cbShowHeader" runat="server"></asp:CheckBox>
<asp:TextBox ID="txtDaysDaysCount" runat="server"></asp:TextBox>
<asp:TextBox ID="txtHoursDaysCount" runat="server"></asp:TextBox>
<asp:DropDownList ID="ddColumnsPerHour" runat="server"></asp:DropDownList>
<asp:DropDownList ID="ddDayStartHour" runat="server"></asp:DropDownList>
<asp:DropDownList ID="ddDayEndHour" runat="server"></asp:DropDownList>
<asp:DropDownList ID="WeekStart" runat="server"></asp:DropDownList>
<asp:TextBox ID="txtItemHeight" runat="server"></asp:TextBox>
<asp:TextBox ID="txtItemsPadding" runat="server"></asp:TextBox>
<asp:Literal ID="ltrDaysCountDays" runat="server"></asp:Literal>
<asp:Literal ID="ltrDaysCountHours" runat="server"></asp:Literal>
<asp:Literal ID="ltrColumnsPerHour" runat="server"></asp:Literal>
<asp:Literal ID="ltrDayStart" runat="server"></asp:Literal>
<asp:Literal ID="ltrDayEnd" runat="server"></asp:Literal>
<asp:Literal ID="ltrFirstDayOfWeek" runat="server"></asp:Literal>
<asp:Literal ID="ltrItemHeight" runat="server"></asp:Literal>
<asp:Literal ID="ltrItemsPadding" runat="server"></asp:Literal>
<uc:ColorPicker ID="selectTodayBackground" runat="server" />
<uc:ColorPicker ID="selectTodayHeaderBackground" runat="server" />
