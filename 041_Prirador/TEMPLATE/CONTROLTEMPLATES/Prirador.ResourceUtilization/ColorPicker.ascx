<%@ Control Language="C#" Inherits="Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.ColorPicker, Prirador.SharePoint.ResourceUtilization" %>
<%-- Plainest form: the controls the code-behind names. --%>
<asp:Panel ID="panelColorPicker" runat="server">
<asp:Repeater ID="ColorList" runat="server"><ItemTemplate><asp:LinkButton ID="ColorButton" runat="server" Text="&nbsp;&nbsp;&nbsp;" /></ItemTemplate></asp:Repeater><br />
<div id="divColor" runat="server" style="display:inline-block;width:20px;height:12px;border:1px solid #000"></div>
R <asp:TextBox ID="tbRed" runat="server" Columns="3" /><asp:RangeValidator ID="rvRed" runat="server" ControlToValidate="tbRed" Type="Integer" MinimumValue="0" MaximumValue="255" Text="*" />
G <asp:TextBox ID="tbGreen" runat="server" Columns="3" /><asp:RangeValidator ID="rvGreen" runat="server" ControlToValidate="tbGreen" Type="Integer" MinimumValue="0" MaximumValue="255" Text="*" />
B <asp:TextBox ID="tbBlue" runat="server" Columns="3" /><asp:RangeValidator ID="rvBlue" runat="server" ControlToValidate="tbBlue" Type="Integer" MinimumValue="0" MaximumValue="255" Text="*" />
</asp:Panel>
