<%@ Control Language="C#" Inherits="Prirador.SharePoint.Tabs.ToolpartTemplate, Prirador.SharePoint.Tabs" %>
<div>Tabs (one a line)<br /><asp:TextBox ID="txtTabs" runat="server" TextMode="MultiLine" Rows="4" /></div>
<div>Take web parts from (zone index)<br /><asp:TextBox ID="txtSource" runat="server" /></div>
<div>Theme<br /><asp:TextBox ID="txtTheme" runat="server" /></div>
<div><asp:CheckBox ID="chkHSS" runat="server" Text="Hide splash screen" /></div>
