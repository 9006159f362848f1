<%@ Control Language="C#" Inherits="Prirador.SharePoint.ADConfigFeature.ToolpartTemplate, Prirador.SharePoint.ADConfigFeature" %>
<asp:RadioButtonList ID="upSource" runat="server" AutoPostBack="true"><asp:ListItem Value="UseDefault" /><asp:ListItem Value="UseSpecific" /></asp:RadioButtonList>
<div id="divSpecificLogin" runat="server">
<div>Domain <asp:TextBox ID="tbDomainName" runat="server" /></div>
<div>Account <asp:TextBox ID="tbAccountName" runat="server" /></div>
<div>Password <asp:TextBox ID="tbPassword" runat="server" TextMode="Password" /></div>
</div>
<div>Fieldset <asp:DropDownList ID="ddlFieldsets" runat="server" /></div>
<div>Groups <asp:CheckBoxList ID="cblSiteGroups" runat="server" /></div>
<div>OU path <asp:TextBox ID="tbOrganizationUnitPath" runat="server" /></div>
<div>Height <asp:TextBox ID="tbMaxULHeight" runat="server" /></div>
<div><asp:CheckBox ID="cbShowInactiveUsers" runat="server" Text="Show inactive users" /></div>
<div>Search results <asp:TextBox ID="tbSearchResultsCount" runat="server" /></div>
<div><asp:CheckBox ID="cbShowCreateUserLink" runat="server" Text="Show Create user link" /></div>
<div>Create user page <asp:TextBox ID="tbCCPageUrl" runat="server" /></div>
