<%@ Control Language="C#" Inherits="Prirador.SharePoint.Tabs.TabsUserControl, Prirador.SharePoint.Tabs" %>
<asp:Panel ID="pnTabs" runat="server" />
