<%@ Control Language="C#" Inherits="Prirador.SharePoint.Calendar.Templates.ColorPicker, Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="cal" Namespace="Prirador.SharePoint.Calendar.Templates" Assembly="Prirador.SharePoint.Calendar" %>
<%-- Plainest form: the controls the code-behind uses. --%>
<asp:Literal ID="ltrSelectColorCaption" runat="server"></asp:Literal>
<asp:Repeater ID="ColorList" runat="server"><ItemTemplate><asp:LinkButton ID="ColorButton" runat="server" Text="&#160;&#160;&#160;" /></ItemTemplate></asp:Repeater>
<div id="divColor" runat="server"></div>
<asp:Literal ID="ltrColor" runat="server"></asp:Literal>
<asp:TextBox ID="tbRed" runat="server"></asp:TextBox>
<asp:TextBox ID="tbGreen" runat="server"></asp:TextBox>
<asp:TextBox ID="tbBlue" runat="server"></asp:TextBox>
<asp:RangeValidator ID="rvRed" runat="server" ControlToValidate="tbRed" Type="Integer" MinimumValue="0" MaximumValue="255" />
<asp:RangeValidator ID="rvGreen" runat="server" ControlToValidate="tbGreen" Type="Integer" MinimumValue="0" MaximumValue="255" />
<asp:RangeValidator ID="rvBlue" runat="server" ControlToValidate="tbBlue" Type="Integer" MinimumValue="0" MaximumValue="255" />
<asp:Panel ID="panelColorPicker" runat="server"></asp:Panel>
