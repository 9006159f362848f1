<%@ Control Language="C#" Inherits="Prirador.SharePoint.Calendar.Templates.CalendarYearToolPartTemplate, Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="cal" Namespace="Prirador.SharePoint.Calendar.Templates" Assembly="Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="uc" TagName="ColorPicker" Src="~/_controltemplates/15/Prirador.Calendar/ColorPicker.ascx" %>
<%-- Plainest form: the controls the code-behind uses. --%>
<asp:CheckBox ID="cbShowHeader" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbShowYearOnFirstMonth" runat="server"></asp:CheckBox>
<asp:TextBox ID="txtMonthInRow" runat="server"></asp:TextBox>
<asp:TextBox ID="txtMonthInYear" runat="server"></asp:TextBox>
<asp:TextBox ID="txtItemHeight" runat="server"></asp:TextBox>
<asp:TextBox ID="txtMoreItemsText" runat="server"></asp:TextBox>
<asp:Literal ID="ltrMonthInRow" runat="server"></asp:Literal>
<asp:Literal ID="ltrMonthInYear" runat="server"></asp:Literal>
<asp:Literal ID="ltrItemHeight" runat="server"></asp:Literal>
<asp:Literal ID="ltrMoreItemsText" runat="server"></asp:Literal>
<asp:TextBox ID="txtHeight" runat="server"></asp:TextBox>
<asp:Literal ID="ltrHeight" runat="server"></asp:Literal>
<asp:CheckBox ID="cbShowDatesRange" runat="server"></asp:CheckBox>
<uc:ColorPicker ID="selectColorBackground" runat="server" />
<uc:ColorPicker ID="selectTodayBackground" runat="server" />
