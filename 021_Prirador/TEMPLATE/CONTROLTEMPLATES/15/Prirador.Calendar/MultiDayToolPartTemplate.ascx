<%@ Control Language="C#" Inherits="Prirador.SharePoint.Calendar.Templates.CalendarMultiDayToolPartTemplate, Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="cal" Namespace="Prirador.SharePoint.Calendar.Templates" Assembly="Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="uc" TagName="ColorPicker" Src="~/_controltemplates/15/Prirador.Calendar/ColorPicker.ascx" %>
<%-- Plainest form: the controls the code-behind uses. --%>
<asp:DropDownList ID="WeekStart" runat="server"></asp:DropDownList>
<asp:CheckBox ID="cbShowHeader" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbShowEventBar" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbEventBarOnly" runat="server"></asp:CheckBox>
<asp:DropDownList ID="ddDayStartHour" runat="server"></asp:DropDownList>
<asp:DropDownList ID="ddDayEndHour" runat="server"></asp:DropDownList>
<asp:DropDownList ID="ddRowsPerHour" runat="server"></asp:DropDownList>
<asp:TextBox ID="txtRowHeight" runat="server"></asp:TextBox>
<asp:DropDownList ID="ddLabelsPerHour" runat="server"></asp:DropDownList>
<asp:Literal ID="ltrFirstDayOfWeek" runat="server"></asp:Literal>
<asp:Literal ID="ltrDayStart" runat="server"></asp:Literal>
<asp:Literal ID="ltrDayEnd" runat="server"></asp:Literal>
<asp:Literal ID="ltrRowsPerHour" runat="server"></asp:Literal>
<asp:Literal ID="ltrRowHeight" runat="server"></asp:Literal>
<asp:Literal ID="ltrLabelsPerHour" runat="server"></asp:Literal>
<asp:Literal ID="ltMultiDayHeaderFormat" runat="server"></asp:Literal>
<asp:TextBox ID="tbMultiDayHeaderFormat" runat="server"></asp:TextBox>
<asp:Literal ID="ltLeftColumnTimeFormat" runat="server"></asp:Literal>
<asp:TextBox ID="tbLeftColumnTimeFormat" runat="server"></asp:TextBox>
<asp:TextBox ID="txtHeight" runat="server"></asp:TextBox>
<asp:Literal ID="ltrHeight" runat="server"></asp:Literal>
<asp:CheckBox ID="cbShowZeroesInTimeString" runat="server"></asp:CheckBox>
<uc:ColorPicker ID="selectTodayBackground" runat="server" />
<uc:ColorPicker ID="selectTodayHeaderBackground" runat="server" />
<asp:CheckBox ID="cbShowTimeString" runat="server"></asp:CheckBox>
