<%@ Control Language="C#" Inherits="Prirador.CustomMask.FieldDateTimeEditor, Prirador.CustomMask" %>
<asp:Label ID="lblFormat" runat="server" Text="Format" />
<asp:DropDownList ID="ddlFormat" runat="server" AutoPostBack="true"><asp:ListItem>yyyy-MM-dd</asp:ListItem><asp:ListItem>dd.MM.yyyy</asp:ListItem><asp:ListItem>MM/dd/yyyy</asp:ListItem><asp:ListItem>yyyyMMdd</asp:ListItem><asp:ListItem>Custom</asp:ListItem></asp:DropDownList>
<asp:TextBox ID="tbxCustomFormat" runat="server" /> <asp:CheckBox ID="cbEditable" runat="server" Text="Editable" AutoPostBack="true" />
<asp:Label ID="lblTextBoxWidth" runat="server" Text="Width" /> <asp:TextBox ID="tbxTextBoxWidth" runat="server" />
<asp:Label ID="lblTextColor" runat="server" Text="Color" /> <asp:TextBox ID="tbxTextColor" runat="server" />
