<%@ Control Language="C#" Inherits="Prirador.SharePoint.Calendar.Templates.CalendarMonthToolPartTemplate, Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="cal" Namespace="Prirador.SharePoint.Calendar.Templates" Assembly="Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="uc" TagName="ColorPicker" Src="~/_controltemplates/15/Prirador.Calendar/ColorPicker.ascx" %>
<%-- Plainest form: the controls the code-behind uses. --%>
<asp:DropDownList ID="WeekStart" runat="server"></asp:DropDownList>
<asp:DropDownList ID="ddDisplayMode" runat="server"></asp:DropDownList>
<asp:CheckBox ID="cbShowHeader" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbShowMonthName" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbShowWeekends" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbShowEventTime" runat="server"></asp:CheckBox>
<asp:TextBox ID="txtMoreItemsText" runat="server"></asp:TextBox>
<asp:TextBox ID="txtWeeksInMonth" runat="server"></asp:TextBox>
<asp:TextBox ID="txtItemHeight" runat="server"></asp:TextBox>
<asp:TextBox ID="txtMonthHeight" runat="server"></asp:TextBox>
<asp:Literal ID="ltrFirstDayOfWeek" runat="server"></asp:Literal>
<asp:Literal ID="ltrMonthDisplayMode" runat="server"></asp:Literal>
<asp:Literal ID="ltrMoreItems" runat="server"></asp:Literal>
<asp:Literal ID="ltrWeeksInMonth" runat="server"></asp:Literal>
<asp:Literal ID="ltrWeekInMonthWarning" runat="server"></asp:Literal>
<asp:Literal ID="ltrItemHeight" runat="server"></asp:Literal>
<asp:Literal ID="ltrMonthHeight" runat="server"></asp:Literal>
<uc:ColorPicker ID="selectColorBackground" runat="server" />
<uc:ColorPicker ID="selectTodayBackground" runat="server" />
