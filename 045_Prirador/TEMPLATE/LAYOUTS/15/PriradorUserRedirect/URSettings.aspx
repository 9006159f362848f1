<%@ Page Language="C#" Inherits="Prirador.SharePoint.UserRedirect.Layouts.Prirador.SharePoint.UserRedirect.URSettings, Prirador.SharePoint.UserRedirect" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: the controls the code-behind names. --%>
<html>
<head><title>User Redirect settings</title></head>
<body>
<form id="aspnetForm" runat="server">
  <div id="divLicCont" runat="server"></div>
  <p>Users who may manage the rules<br /><SharePoint:PeopleEditor ID="peAllowedUsers" runat="server" />
    <asp:Button ID="btnPermissionsSave" runat="server" Text="Save" /></p>
  <p><asp:Image ID="imgNewRule" runat="server" ImageUrl="/_layouts/15/images/PriradorUserRedirect/newrule.gif" />
    <asp:HyperLink ID="hlAddRedirectRule" runat="server" NavigateUrl="EditSettings.aspx" Text="Add redirect rule" /></p>
  <asp:GridView ID="gvSettings" runat="server" AutoGenerateColumns="false" AllowSorting="true" AllowPaging="true" PageSize="20" DataKeyNames="ID">
    <Columns>
      <asp:BoundField DataField="VSourceUrl" HeaderText="Source URL" SortExpression="VSourceUrl" />
      <asp:BoundField DataField="VUsersToRedirect" HeaderText="Users" SortExpression="VUsersToRedirect" />
      <asp:BoundField DataField="VDestinationUrl" HeaderText="Destination URL" SortExpression="VDestinationUrl" />
      <asp:BoundField DataField="VRedirectStart" HeaderText="Start" SortExpression="VRedirectStart" />
      <asp:BoundField DataField="VRedirectEnd" HeaderText="End" SortExpression="VRedirectEnd" />
      <asp:BoundField DataField="VRedirectEnabled" HeaderText="Enabled" SortExpression="VRedirectEnabled" />
      <asp:TemplateField>
        <ItemTemplate>
          <asp:LinkButton runat="server" CommandName="Edit" CommandArgument='<%# Eval("ID") %>' Text="Edit" />
          <asp:LinkButton runat="server" CommandName="Delete" CommandArgument='<%# Eval("ID") %>' Text="Delete" />
        </ItemTemplate>
      </asp:TemplateField>
    </Columns>
  </asp:GridView>
</form>
</body>
</html>
