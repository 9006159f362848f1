<%@ Control Language="C#" Inherits="Prirador.SharePoint.ADConfigFeature.SSToolpartTemplate, Prirador.SharePoint.ADConfigFeature" %>
<asp:RadioButtonList ID="upSource" runat="server" AutoPostBack="true"><asp:ListItem Value="UseDefault" /><asp:ListItem Value="UseSpecific" /></asp:RadioButtonList>
<div id="divSpecificLogin" runat="server">
<div>Domain <asp:TextBox ID="tbDomainName" runat="server" /></div>
<div>Account <asp:TextBox ID="tbAccountName" runat="server" /></div>
<div>Password <asp:TextBox ID="tbPassword" runat="server" TextMode="Password" /></div>
</div>
<div>Fieldset <asp:DropDownList ID="ddlFieldsets" runat="server" /></div>
