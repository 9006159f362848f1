<%@ Control Language="C#" Inherits="Prirador.SharePoint.ADConfigFeature.WebPartControl, Prirador.SharePoint.ADConfigFeature" %>
<table><tr><td valign="top">
<asp:TextBox ID="tbSearchString" runat="server" /> <asp:Image ID="imbSearch" runat="server" AlternateText="Search" /> <asp:Image ID="imbTreeView" runat="server" AlternateText="Tree" />
<asp:HiddenField ID="hfClickedUser" runat="server" /><asp:HiddenField ID="hfFoundUsers" runat="server" />
<div id="divUsersList" runat="server" style="overflow:auto">
<asp:TreeView ID="tvUsers" runat="server" />
<div id="contDiv" runat="server" style="display:none"></div>
<asp:DataList ID="dlUsers" runat="server"><ItemTemplate><asp:LinkButton ID="lbUser" runat="server" CommandName="Edit" CommandArgument='<%# Eval("sAMAccountName") %>' Text='<%# Eval("DisplayName") %>' /></ItemTemplate></asp:DataList>
</div>
<asp:Button ID="lbtnCreateUser" runat="server" Text="Create user" />
</td><td id="tdwpContainer" runat="server" valign="top">
<asp:Label ID="lbMessage" runat="server" />
<asp:Panel ID="FilterPanel" runat="server">
<asp:Button ID="btnSave" runat="server" /> <asp:Button ID="btnCancel" runat="server" /> <asp:Button ID="lbtnCreateUser2" runat="server" Text="Create user" />
<ul>
<li id="tabGeneral" runat="server"><asp:LinkButton ID="lbtnGeneral" runat="server"><span id="GeneralSpan" runat="server"></span></asp:LinkButton></li>
<li id="tabAboutMe" runat="server"><asp:LinkButton ID="lbtnAboutMe" runat="server"><span id="AboutMeSpan" runat="server"></span></asp:LinkButton></li>
<li id="tabContactInformation" runat="server"><asp:LinkButton ID="lbtnContactInformation" runat="server"><span id="ContactInformationSpan" runat="server"></span></asp:LinkButton></li>
<li id="tabOrganization" runat="server"><asp:LinkButton ID="lbtnOrganization" runat="server"><span id="OrganizationSpan" runat="server"></span></asp:LinkButton></li>
</ul>
<asp:Panel ID="GeneralPanel" runat="server" />
<asp:Panel ID="AboutMePanel" runat="server" />
<asp:Panel ID="ContactInformationPanel" runat="server" />
<asp:Panel ID="OrganizationPanel" runat="server" />
<asp:Button ID="btnSave2" runat="server" /> <asp:Button ID="btnCancel2" runat="server" />
</asp:Panel>
</td></tr></table>
