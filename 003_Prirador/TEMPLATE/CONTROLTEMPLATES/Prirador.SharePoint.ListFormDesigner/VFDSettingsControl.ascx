<%@ Control Language="C#" Inherits="Prirador.SharePoint.ListFormDesigner.VFDSettingsControl, Prirador.SharePoint.ListFormDesigner" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<script type="text/javascript">
function OpenPopUp(url, width, height) { window.open(url, '_blank', 'width=' + width + ',height=' + height + ',resizable=yes,scrollbars=yes'); }
</script>
<asp:Label ID="lbMessage" runat="server" Visible="false" ForeColor="Red" />
<table id="tbSettings" runat="server">
  <tr><td>
    <asp:DataGrid ID="dgListForms" runat="server" AutoGenerateColumns="false">
      <Columns>
        <asp:BoundColumn DataField="Title" HeaderText="Form" />
        <asp:TemplateColumn>
          <ItemTemplate>
            <asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" CommandArgument='<%# Eval("ID") %>' Text="Edit" />
            <asp:LinkButton ID="lbDesign" runat="server" CommandName="Design" CommandArgument='<%# Eval("ID") %>' Text="Design" />
            <asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" CommandArgument='<%# Eval("ID") %>' Text="Delete" />
          </ItemTemplate>
        </asp:TemplateColumn>
      </Columns>
    </asp:DataGrid>
    <asp:HyperLink ID="lbNewForm" runat="server" NavigateUrl="#" Text="New form" />
  </td></tr>
  <tr><td>
    <asp:Panel ID="pnPermissionsControls" runat="server">
      <p>Groups who may manage the forms<asp:CheckBoxList ID="cblAllowedGroups" runat="server" /></p>
      <p>Users who may manage the forms (logins, separated by ;)<br /><SharePoint:PeopleEditor ID="peAllowedUsers" runat="server" /></p>
      <asp:Button ID="btnSave" runat="server" Text="Save" />
    </asp:Panel>
  </td></tr>
</table>
