<%@ Control Language="C#" Inherits="Prirador.SharePoint.BulkEdit.FieldsListView, Prirador.SharePoint.BulkEdit" %>
<%-- Plainest form: one row per field (shown, ticked, up, down); the header boxes tick all. --%>
<asp:ListView ID="lvFields" runat="server">
  <LayoutTemplate>
    <table class="vs-fields-list">
      <tr><th><asp:CheckBox ID="cbVisibleAll" runat="server" /></th><th><asp:CheckBox ID="cbCheckedAll" runat="server" /></th><th></th><th></th></tr>
      <tr id="itemPlaceholder" runat="server" />
    </table>
  </LayoutTemplate>
  <ItemTemplate>
    <tr>
      <td><asp:CheckBox ID="cbVisible" runat="server" Checked='<%# Eval("Apply") %>' /></td>
      <td><asp:CheckBox ID="cbChecked" runat="server" Checked='<%# Eval("Checked") %>' /><asp:HiddenField ID="hfId" runat="server" Value='<%# Eval("Id") %>' /></td>
      <td><asp:Label ID="lblField" runat="server" Text='<%# Eval("DisplayName") %>' /></td>
      <td><asp:ImageButton ID="ibtnUp" runat="server" AlternateText="Up" ImageUrl="~/_layouts/15/images/arrupi.gif" CommandArgument='<%# Eval("Id") %>' OnCommand="ibtnUp_Clicked" />
          <asp:ImageButton ID="ibtnDown" runat="server" AlternateText="Down" ImageUrl="~/_layouts/15/images/arrdowni.gif" CommandArgument='<%# Eval("Id") %>' OnCommand="ibtnDown_Clicked" /></td>
    </tr>
  </ItemTemplate>
</asp:ListView>
