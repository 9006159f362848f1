<%@ Control Language="C#" Inherits="Prirador.CustomMask.FieldNumberEditor, Prirador.CustomMask" %>
Number <asp:TextBox ID="tbxNumber" runat="server" /> <asp:Label ID="lblLeadNull" runat="server" Text="Digits" /> <asp:TextBox ID="tbxLeadNull" runat="server" />
<asp:CheckBox ID="cbAutoIncrement" runat="server" Text="Auto increment" AutoPostBack="true" /> <asp:CheckBox ID="cbEditable" runat="server" Text="Editable" AutoPostBack="true" />
<asp:Label ID="lblTextBoxWidth" runat="server" Text="Width" /> <asp:TextBox ID="tbxTextBoxWidth" runat="server" />
<asp:Label ID="lblTextColor" runat="server" Text="Color" /> <asp:TextBox ID="tbxTextColor" runat="server" />
