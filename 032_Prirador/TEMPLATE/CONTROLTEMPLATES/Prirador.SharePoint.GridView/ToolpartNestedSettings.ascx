<%@ Control Language="C#" Inherits="Prirador.SharePoint.GridView.Templates.ToolpartNestedSettingsTemplate, Prirador.SharePoint.GridView" %>
<%-- Plainest form: the nested (child) list, its parent and child columns and visible columns. --%>
<asp:Label ID="lblError" ForeColor="Red" runat="server" />
<asp:CheckBox ID="cbEnabled" Text="Show a nested list" AutoPostBack="true" runat="server" /><br />
<asp:Label ID="lblNestedTable" Text="Nested list" runat="server" /> <asp:DropDownList ID="ddNestedList" DataTextField="Title" DataValueField="Title" AutoPostBack="true" runat="server" /><br />
<asp:Label ID="lblParentColumn" Text="Parent column" runat="server" /> <asp:DropDownList ID="ddParentColumn" runat="server" /><br />
<asp:Label ID="lblChildColumn" Text="Child column" runat="server" /> <asp:DropDownList ID="ddChildColumn" runat="server" />
<table><tr>
  <td><asp:ListBox ID="lbAvailableColumns" SelectionMode="Multiple" Rows="8" runat="server" /></td>
  <td><asp:Button ID="btnAllRight" Text="&gt;&gt;" runat="server" /><br /><asp:Button ID="btnRight" Text="&gt;" runat="server" /><br />
      <asp:Button ID="btnLeft" Text="&lt;" runat="server" /><br /><asp:Button ID="btnAllLeft" Text="&lt;&lt;" runat="server" /></td>
  <td><asp:ListBox ID="lbVisibleColumns" SelectionMode="Multiple" Rows="8" runat="server" /></td>
  <td><asp:Button ID="btnUp" Text="Up" runat="server" /><br /><asp:Button ID="btnDown" Text="Down" runat="server" /></td>
</tr></table>
