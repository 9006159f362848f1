<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileCopyMove.AdvancedFilter.Settings.FieldsPicker, Prirador.SharePoint.FileCopyMove" %>
<%-- Plainest form: the list's fields, the fields fast search looks in, and the buttons that move one across. --%>
<asp:DropDownList ID="ddlSource" runat="server" /> <asp:Button ID="btnAdd" runat="server" Text="Add" /><br />
<asp:ListBox ID="lbSelected" runat="server" /> <asp:Button ID="btnRemove" runat="server" Text="Remove" />
