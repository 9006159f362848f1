<%@ Control Language="C#" Inherits="Prirador.CustomMask.CustomMaskFieldFieldEditor, Prirador.CustomMask" %>
<%@ Register TagPrefix="cm" TagName="MaskSection" Src="~/_controltemplates/15/Prirador.CustomMask/MaskSection.ascx" %>
<asp:PlaceHolder ID="phLicense" runat="server" />
<asp:PlaceHolder ID="phSettings" runat="server">
<table>
<tr><td>Unique scope</td><td><asp:UpdatePanel ID="UpdatePanel4" runat="server"><ContentTemplate>
  <asp:DropDownList ID="ddlUniqueScope" runat="server"><asp:ListItem>[Not use]</asp:ListItem><asp:ListItem>Current List</asp:ListItem><asp:ListItem>Current Site</asp:ListItem><asp:ListItem>Current Site Collection</asp:ListItem></asp:DropDownList>
</ContentTemplate></asp:UpdatePanel></td></tr>
<tr><td>Case</td><td><asp:UpdatePanel ID="UpdatePanel5" runat="server"><ContentTemplate>
  <asp:DropDownList ID="ddlCase" runat="server"><asp:ListItem>[Not use]</asp:ListItem><asp:ListItem>Capital</asp:ListItem><asp:ListItem>UPPER</asp:ListItem><asp:ListItem>lower</asp:ListItem></asp:DropDownList>
</ContentTemplate></asp:UpdatePanel></td></tr>
<tr><td>Separator</td><td><asp:UpdatePanel ID="UpdatePanel3" runat="server"><ContentTemplate>
  <asp:DropDownList ID="ddlSeparator" runat="server"><asp:ListItem>[Not use]</asp:ListItem><asp:ListItem>-</asp:ListItem><asp:ListItem>_</asp:ListItem><asp:ListItem>/</asp:ListItem><asp:ListItem>.</asp:ListItem></asp:DropDownList>
</ContentTemplate></asp:UpdatePanel></td></tr>
<tr><td>Error message</td><td><asp:TextBox ID="tbxCustomErrorMessage" runat="server" /></td></tr>
<tr><td>Preview</td><td><asp:UpdatePanel ID="UpdatePanel1" runat="server"><ContentTemplate>
  <asp:PlaceHolder ID="phPreviewPanel" runat="server" /> <asp:Button ID="btnRefreshPreview" runat="server" Text="Refresh" />
</ContentTemplate></asp:UpdatePanel></td></tr>
<tr><td>Mask</td><td><cm:MaskSection ID="ifcMask" runat="server" /><asp:UpdatePanel ID="UpdatePanel2" runat="server"><ContentTemplate>
  <asp:DropDownList ID="ddlMaskType" runat="server"><asp:ListItem Value="Text">Text</asp:ListItem><asp:ListItem Value="Number">Number</asp:ListItem><asp:ListItem Value="DateTime">Date/Time</asp:ListItem><asp:ListItem Value="ListName">List name</asp:ListItem><asp:ListItem Value="SiteName">Site name</asp:ListItem><asp:ListItem Value="ExistingColumnValue">Existing column value</asp:ListItem></asp:DropDownList>
  <asp:Button ID="btnAddFieldEditor" runat="server" Text="Add" />
</ContentTemplate></asp:UpdatePanel></td></tr>
<tr><td colspan="2"><asp:UpdatePanel ID="UpdatePanel6" runat="server"><ContentTemplate><asp:PlaceHolder ID="phMaskedFieldPanel" runat="server" /></ContentTemplate></asp:UpdatePanel></td></tr>
</table>
</asp:PlaceHolder>
