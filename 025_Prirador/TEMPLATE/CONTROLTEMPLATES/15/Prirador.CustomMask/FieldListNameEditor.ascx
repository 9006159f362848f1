<%@ Control Language="C#" Inherits="Prirador.CustomMask.FieldListNameEditor, Prirador.CustomMask" %>
<asp:Label ID="lblSiteName" runat="server" Text="Site" /> <asp:DropDownList ID="ddlSiteName" runat="server" AutoPostBack="true" />
<asp:Label ID="lblListName" runat="server" Text="List" /> <asp:DropDownList ID="ddlListName" runat="server" />
<asp:Label ID="lblTextColor" runat="server" Text="Color" /> <asp:TextBox ID="tbxTextColor" runat="server" />
