<%@ Control Language="C#" Inherits="Prirador.SharePoint.ImageSlider.DataSourceToolPartTemplate, Prirador.SharePoint.ImageSlider" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
<asp:Label ID="lblSiteName" runat="server" Text="Site:" /> <asp:TextBox ID="tbxSiteName" runat="server" /> <asp:Button ID="btnRefreshSite" runat="server" Text="Refresh site" /><br />
<asp:Label ID="lblLibraryName" runat="server" Text="Library:" /> <asp:DropDownList ID="ddlLibrary" runat="server" AutoPostBack="true" /><br />
<asp:Label ID="lblLibraryView" runat="server" Text="View:" /> <asp:DropDownList ID="ddlListView" runat="server" /><br />
URL field: <asp:DropDownList ID="ddlUrlField" runat="server" /> <asp:TextBox ID="tbxCustomLink" runat="server" /><br />
Description field: <asp:DropDownList ID="ddlDescriptionField" runat="server" /><br />
<asp:Label ID="lblAltField" runat="server" Text="Alt field:" /> <asp:DropDownList ID="ddlAltField" runat="server" /><br />
<asp:Label ID="lblFilterField" runat="server" /> <asp:DropDownList ID="ddlFilterField" runat="server" /><br />
<asp:Label ID="lblLibFolder" runat="server" Text="Folder:" /> <asp:TextBox ID="tbxLibFolder" runat="server" /> <asp:CheckBox ID="cbInFolders" runat="server" Text="Include subfolders" /><br />
<asp:Label ID="lblItemMask" runat="server" Text="Items mask:" /> <asp:TextBox ID="tbxItemMask" runat="server" /><br />
<asp:CheckBox ID="cbOpenInNewWindow" runat="server" Text="Open links in a new window" /><br />
