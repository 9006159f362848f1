<%@ Control Language="C#" Inherits="Prirador.CustomMask.SettingsControl, Prirador.CustomMask" %>
<asp:PlaceHolder ID="phFieldTable" runat="server" />
<asp:Button ID="btnOK" runat="server" Text="OK" /> <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
