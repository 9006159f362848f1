<%@ Control Language="C#" Inherits="Prirador.SharePoint.GridView.Templates.ToolpartSourceSettingsTemplate, Prirador.SharePoint.GridView" %>
<%-- Plainest form: source type, list or SQL table, visible columns, paging and sort (the controls the code-behind names). --%>
<asp:UpdatePanel ID="upToolpart" runat="server"><ContentTemplate>
  <asp:RadioButtonList ID="rblList" AutoPostBack="true" runat="server" />
  <div id="divSharepoint" runat="server">Site <asp:DropDownList ID="ddSite" DataTextField="Name" DataValueField="ID" AutoPostBack="true" runat="server" /><br />List <asp:DropDownList ID="ddSelectList" DataTextField="Title" DataValueField="Title" AutoPostBack="true" runat="server" /></div>
  <div id="divSql" runat="server">
    Server <asp:TextBox ID="tbServerName" runat="server" /><br /><asp:CheckBox ID="cbWinAuth" Text="Windows authentication" AutoPostBack="true" runat="server" /><br />
    User <asp:TextBox ID="tbSqlUsername" runat="server" /><br />Password <asp:TextBox ID="tbPass" TextMode="Password" runat="server" /><br />
    <asp:Button ID="btnConnect" Text="Connect" runat="server" /><br />
    Database <asp:DropDownList ID="ddSqlDatabase" AutoPostBack="true" runat="server" /><br />Table <asp:DropDownList ID="ddSqlTables" AutoPostBack="true" runat="server" />
  </div>
  <asp:Label ID="lblError" ForeColor="Red" runat="server" />
  <table><tr>
    <td><asp:ListBox ID="lbAvailableColumns" SelectionMode="Multiple" Rows="8" runat="server" /></td>
    <td><asp:Button ID="btnAllRight" Text="&gt;&gt;" runat="server" /><br /><asp:Button ID="btnRight" Text="&gt;" runat="server" /><br />
        <asp:Button ID="btnLeft" Text="&lt;" runat="server" /><br /><asp:Button ID="btnAllLeft" Text="&lt;&lt;" runat="server" /></td>
    <td><asp:ListBox ID="lbVisibleColumns" SelectionMode="Multiple" Rows="8" runat="server" /></td>
    <td><asp:Button ID="btnUp" Text="Up" runat="server" /><br /><asp:Button ID="btnDown" Text="Down" runat="server" /></td>
  </tr></table>
  <asp:CheckBox ID="cbOpenLinkInNewWindow1" Text="Open links in a new window" runat="server" /><br />
  Order by <asp:DropDownList ID="ddlOrderBy" runat="server" /> <asp:DropDownList ID="ddlSort" runat="server" /><br />
  Paging <asp:DropDownList ID="ddlPaging" runat="server" />
</ContentTemplate></asp:UpdatePanel>
