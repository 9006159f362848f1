<%@ Control Language="C#" %>
<%-- Plainest form: the controls TagCloudEditorPart finds by ID (it fills the lists). --%>
Tags list scope: <asp:RadioButtonList ID="rbScopeSelect" runat="server" AutoPostBack="true" /><br />
Tags list: <asp:DropDownList ID="ddListName" runat="server" /><br />
Number of tags: <asp:TextBox ID="tbTagCount" runat="server" Columns="4" /><br />
Min font size: <asp:TextBox ID="tbMinFont" runat="server" Columns="4" /><br />
Max font size: <asp:TextBox ID="tbMaxFont" runat="server" Columns="4" /><br />
Sort: <asp:DropDownList ID="ddSortType" runat="server" /><br />
Interface: <asp:DropDownList ID="ddInterfaceType" runat="server"><asp:ListItem>Cloud</asp:ListItem><asp:ListItem>List</asp:ListItem></asp:DropDownList><br />
