<%@ Control Language="C#" Inherits="Prirador.KanbanTaskManager.ControlTemplates.ColumnCustomizer, Prirador.KanbanTaskManager" %>
<asp:Label ID="lblMessage" runat="server" />
<asp:ListView ID="lvFields" runat="server">
  <LayoutTemplate><table><tr id="itemPlaceholder" runat="server"></tr></table></LayoutTemplate>
  <ItemTemplate><tr>
    <td><asp:CheckBox ID="cbDisplay" runat="server" Checked='<%# Eval("Display") %>' /></td>
    <td><asp:Label ID="lblTitle" runat="server" Text='<%# Eval("Title") %>' /></td>
    <td><asp:TextBox ID="wipLimit" runat="server" Text='<%# Eval("WipLimit") %>' /></td>
    <td><asp:DropDownList ID="ddlPosition" runat="server" /></td>
  </tr></ItemTemplate>
</asp:ListView>
