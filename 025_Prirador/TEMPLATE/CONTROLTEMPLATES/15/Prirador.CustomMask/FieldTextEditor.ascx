<%@ Control Language="C#" Inherits="Prirador.CustomMask.FieldTextEditor, Prirador.CustomMask" %>
Text <asp:TextBox ID="tbxText" runat="server" /> <asp:CheckBox ID="cbEditable" runat="server" Text="Editable" AutoPostBack="true" />
<asp:Panel ID="pnlEditable" runat="server"><asp:Label ID="lblTextBoxWidth" runat="server" Text="Width" /> <asp:TextBox ID="tbxTextBoxWidth" runat="server" /></asp:Panel>
<asp:Label ID="lblPattern" runat="server" Text="Pattern" /> <asp:TextBox ID="tbxPattern" runat="server" />
<asp:Label ID="lblMaxLength" runat="server" Text="Max length" /> <asp:TextBox ID="tbxMaxLength" runat="server" />
<asp:Label ID="lblTextColor" runat="server" Text="Color" /> <asp:TextBox ID="tbxTextColor" runat="server" />
