<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileCopyMove.DataSourceToolPart, Prirador.SharePoint.FileCopyMove" %>
<%-- Plainest form: source (site, library, folder, view), destination (site, library mode, folder), mode and redirect URL. --%>
<asp:Label ID="lblSourceSiteUrl" runat="server" Text="Source site" /> <asp:TextBox ID="tbxSourceSiteUrl" runat="server" /> <asp:Button ID="btnSourceRefresh" runat="server" Text="Refresh" /><br />
<asp:Label ID="lblSourceList" runat="server" Text="Source library" /> <asp:DropDownList ID="ddlSourceList" runat="server" AutoPostBack="true" /><br />
<asp:Label ID="lblSourceFolder" runat="server" Text="Source folder" /> <asp:TextBox ID="tbxSourceFolder" runat="server" /><br />
<asp:Label ID="lblSourceView" runat="server" Text="View" /> <asp:DropDownList ID="ddlSourceView" runat="server" /> <asp:CheckBox ID="cbSourceCheckState" runat="server" /><br />
<asp:Label ID="lblCopyMoveMode" runat="server" Text="Mode" />
<asp:RadioButtonList ID="rblCopyMoveMode" runat="server"><asp:ListItem Value="Copy">Copy</asp:ListItem><asp:ListItem Value="Move">Move</asp:ListItem><asp:ListItem Value="CopyMove">Copy and Move</asp:ListItem></asp:RadioButtonList>
<asp:Label ID="lblDestSiteUrl" runat="server" Text="Destination site" /> <asp:TextBox ID="tbxDestSiteUrl" runat="server" /> <asp:Button ID="btnDestRefresh" runat="server" Text="Refresh" /> <asp:CheckBox ID="cbAllowDestChangeSiteUrl" runat="server" /><br />
<asp:RadioButton ID="rbtnListModeAll" runat="server" GroupName="ListMode" /> <asp:RadioButton ID="rbtnListModeSingle" runat="server" GroupName="ListMode" /> <asp:DropDownList ID="ddlDestList" runat="server" />
<asp:RadioButton ID="rbtnListModeFilter" runat="server" GroupName="ListMode" /> <asp:TextBox ID="tbxListModeFilter" runat="server" /><br />
<asp:Label ID="lblDestFolder" runat="server" Text="Destination folder" /> <asp:TextBox ID="tbxDestFolder" runat="server" /><br />
<asp:Label ID="lblRedirectUrl" runat="server" Text="Redirect URL" /> <asp:TextBox ID="tbxRedirectUrl" runat="server" />
