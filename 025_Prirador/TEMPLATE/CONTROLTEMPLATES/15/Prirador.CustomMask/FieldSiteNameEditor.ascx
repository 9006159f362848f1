<%@ Control Language="C#" Inherits="Prirador.CustomMask.FieldSiteNameEditor, Prirador.CustomMask" %>
<asp:Label ID="lblSiteName" runat="server" Text="Site" /> <asp:DropDownList ID="ddlSiteName" runat="server" />
<asp:Label ID="lblTextColor" runat="server" Text="Color" /> <asp:TextBox ID="tbxTextColor" runat="server" />
