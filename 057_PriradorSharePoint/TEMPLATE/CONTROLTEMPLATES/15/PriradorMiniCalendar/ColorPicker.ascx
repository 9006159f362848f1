<%@ Control Language="C#" Inherits="Prirador.SharePoint.MiniCalendar.ColorPicker, Prirador.SharePoint.MiniCalendar" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
<asp:Literal ID="ltrSelectColorCaption" runat="server" />
<asp:Repeater ID="ColorList" runat="server"><ItemTemplate><asp:LinkButton ID="ColorButton" runat="server" Text="&nbsp;&nbsp;&nbsp;" /></ItemTemplate></asp:Repeater><br />
<div id="divColor" runat="server" style="display:inline-block;width:20px;height:12px;border:1px solid #000"></div><br />
<asp:Literal ID="ltrColor" runat="server" />
<asp:TextBox ID="tbRed" runat="server" Columns="3" /><asp:RangeValidator ID="rvRed" runat="server" ControlToValidate="tbRed" Type="Integer" MinimumValue="0" MaximumValue="255" Text="*" /><br />
<asp:TextBox ID="tbGreen" runat="server" Columns="3" /><asp:RangeValidator ID="rvGreen" runat="server" ControlToValidate="tbGreen" Type="Integer" MinimumValue="0" MaximumValue="255" Text="*" /><br />
<asp:TextBox ID="tbBlue" runat="server" Columns="3" /><asp:RangeValidator ID="rvBlue" runat="server" ControlToValidate="tbBlue" Type="Integer" MinimumValue="0" MaximumValue="255" Text="*" /><br />
<asp:Panel ID="panelColorPicker" runat="server"></asp:Panel><br />
