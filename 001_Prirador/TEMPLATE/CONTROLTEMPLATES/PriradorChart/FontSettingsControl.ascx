<%@ Control Language="C#" Inherits="Prirador.SharePoint.Chart.FontSettingsControl, Prirador.SharePoint.Chart" %>
<%@ Register TagPrefix="vch" TagName="ColorPicker" Src="ColorPicker.ascx" %>
<fieldset><legend><asp:Literal ID="ltControlTitle" runat="server" /></legend>
  <asp:Literal ID="ltFontSize" runat="server" /> <asp:TextBox ID="tbFontSize" runat="server" Columns="3" />
  <asp:Panel ID="pnFontColor" runat="server"><vch:ColorPicker ID="cpFontColor" runat="server" /></asp:Panel>
  <asp:Panel ID="pnTextPosition" runat="server">
    <asp:Literal ID="ltTextPositionTitle" runat="server" />
    <asp:Literal ID="ltTextPositionX" runat="server" /> <asp:TextBox ID="tbTextPositionX" runat="server" Columns="3" />
    <asp:Literal ID="ltTextPositionY" runat="server" /> <asp:TextBox ID="tbTextPositionY" runat="server" Columns="3" />
  </asp:Panel>
</fieldset>
