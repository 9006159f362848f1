<%@ Control Language="C#" Inherits="Prirador.SharePoint.ADConfigFeature.SSWebPartControl, Prirador.SharePoint.ADConfigFeature" %>
<asp:Label ID="lbMessage" runat="server" />
<asp:Panel ID="FilterPanel" runat="server">
<asp:Button ID="btnSave" runat="server" /> <asp:Button ID="btnCancel" runat="server" />
<ul>
<li id="tabGeneral" runat="server"><asp:LinkButton ID="lbtnGeneral" runat="server"><span id="spG" runat="server"></span></asp:LinkButton></li>
<li id="tabAboutMe" runat="server"><asp:LinkButton ID="lbtnAboutMe" runat="server"><span id="spAM" runat="server"></span></asp:LinkButton></li>
<li id="tabContactInformation" runat="server"><asp:LinkButton ID="lbtnContactInformation" runat="server"><span id="spCI" runat="server"></span></asp:LinkButton></li>
<li id="tabOrganization" runat="server"><asp:LinkButton ID="lbtnOrganization" runat="server"><span id="spO" runat="server"></span></asp:LinkButton></li>
</ul>
<asp:Panel ID="GeneralPanel" runat="server" />
<asp:Panel ID="AboutMePanel" runat="server" />
<asp:Panel ID="ContactInformationPanel" runat="server" />
<asp:Panel ID="OrganizationPanel" runat="server" />
<asp:Button ID="btnSave2" runat="server" /> <asp:Button ID="btnCancel2" runat="server" />
</asp:Panel>
