<%@ Control Language="C#" Inherits="Prirador.CustomMask.FieldColumnValueEditor, Prirador.CustomMask" %>
<asp:Label ID="lblColumnName" runat="server" Text="Column" /> <asp:DropDownList ID="ddlColumnName" runat="server" />
<asp:Label ID="lblTextColor" runat="server" Text="Color" /> <asp:TextBox ID="tbxTextColor" runat="server" />
