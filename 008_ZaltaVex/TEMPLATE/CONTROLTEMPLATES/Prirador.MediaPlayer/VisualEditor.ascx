<%@ Control Language="C#" Inherits="Prirador.MediaPlayer.VisualEditor, Prirador.MediaPlayer" %>
<%-- Plainest form: the Media Player's editor part, the controls the code-behind names. --%>
<p>Library<br /><asp:DropDownList ID="ddlListSource" runat="server" /></p>
<p>Poster image<br /><asp:DropDownList ID="ddlImage" runat="server" /></p>
<p>Size<br /><asp:RadioButtonList ID="rdbListSize" runat="server">
  <asp:ListItem Value="Large">Large</asp:ListItem>
  <asp:ListItem Value="Medium" Selected="True">Medium</asp:ListItem>
  <asp:ListItem Value="Small">Small</asp:ListItem>
</asp:RadioButtonList></p>
<p><asp:CheckBox ID="chbAutoHideRestored" Text="Auto-hide controls (restored)" runat="server" /><br />
<asp:CheckBox ID="chbAutoHidefull" Text="Auto-hide controls (full screen)" runat="server" /></p>
<p>Volume<br /><asp:TextBox ID="txbVolume" runat="server" /></p>
<p><asp:CheckBox ID="chbRemoveControl" Text="Remove controls in the playlist" runat="server" /><br />
<asp:CheckBox ID="chbFree" Text="Free (download links)" runat="server" /><br />
<asp:CheckBox ID="chbNoFullSize" Text="No full screen" runat="server" /><br />
<asp:CheckBox ID="chbNoVolume" Text="No volume" runat="server" /></p>
