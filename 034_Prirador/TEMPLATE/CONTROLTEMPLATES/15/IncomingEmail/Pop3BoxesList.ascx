<%@ Control Language="C#" Inherits="IncomingEmail.ControlTemplates.IncomingEmail.Pop3BoxesList, Prirador.SharePoint.IncomingEmail" %>
<%-- Plainest form: the boxes (name, server, user) with Edit and Delete, and the link to a new box. --%>
<asp:DataGrid ID="dgBoxes" runat="server" AutoGenerateColumns="false">
  <Columns>
    <asp:BoundColumn DataField="Title" HeaderText="Name" />
    <asp:BoundColumn DataField="Pop3ServerHost" HeaderText="Server" />
    <asp:BoundColumn DataField="UserName" HeaderText="User" />
    <asp:TemplateColumn><ItemTemplate><asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" CommandArgument='<%# Eval("ID") %>' Text="Edit" /></ItemTemplate></asp:TemplateColumn>
    <asp:TemplateColumn><ItemTemplate><asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" CommandArgument='<%# Eval("ID") %>' Text="Delete" /></ItemTemplate></asp:TemplateColumn>
  </Columns>
</asp:DataGrid>
<asp:Image ID="Image1" runat="server" ImageUrl="/_layouts/15/images/PriradorIncomingEmail/attention.gif" /><asp:HyperLink ID="hlNewBox" runat="server" Text="New e-mail box" /><asp:Image ID="Image2" runat="server" ImageUrl="/_layouts/15/images/PriradorIncomingEmail/attention.gif" />
