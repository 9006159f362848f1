<%@ Control Language="C#" Inherits="Prirador.SharePoint.ImageSlider.YahooStyleSettings, Prirador.SharePoint.ImageSlider" %>
<asp:Label ID="lblInterval" runat="server" /> <asp:TextBox ID="tbxInterval" runat="server" Columns="5" /><br />
