<%@ Control Language="C#" Inherits="Prirador.ClockAndWeather.CONTROLTEMPLATES.ColorPicker, Prirador.ClockAndWeather" %>
<%-- Plainest form: the controls the code-behind names. --%>
<asp:Panel ID="panelColorPicker" runat="server">
<asp:Literal ID="ltrSelectColorCaption" runat="server" />
<asp:Repeater ID="ColorList" runat="server"><ItemTemplate><asp:LinkButton ID="ColorButton" runat="server" Text="&nbsp;&nbsp;&nbsp;" style="border:1px solid #fff" /></ItemTemplate></asp:Repeater><br />
<div id="divColor" runat="server" style="display:inline-block;width:20px;height:12px;border:1px solid #000"></div>
<asp:Literal ID="ltrColor" runat="server" />
R <asp:TextBox ID="tbRed" runat="server" Columns="3" /><asp:RangeValidator ID="rvRed" runat="server" ControlToValidate="tbRed" Type="Integer" MinimumValue="0" MaximumValue="255" Text="*" />
G <asp:TextBox ID="tbGreen" runat="server" Columns="3" /><asp:RangeValidator ID="rvGreen" runat="server" ControlToValidate="tbGreen" Type="Integer" MinimumValue="0" MaximumValue="255" Text="*" />
B <asp:TextBox ID="tbBlue" runat="server" Columns="3" /><asp:RangeValidator ID="rvBlue" runat="server" ControlToValidate="tbBlue" Type="Integer" MinimumValue="0" MaximumValue="255" Text="*" />
</asp:Panel>
