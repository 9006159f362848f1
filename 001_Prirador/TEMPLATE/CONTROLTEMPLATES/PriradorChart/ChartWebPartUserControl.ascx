<%@ Control Language="C#" Inherits="Prirador.SharePoint.Chart.ChartWebPartUserControl, Prirador.SharePoint.Chart" %>
<asp:Label ID="lbMessage" runat="server" />
<asp:Panel ID="pnContent" runat="server">
  <img id="LoaderImage" runat="server" alt="" />
  <asp:Panel ID="pnHCContent" runat="server" />
</asp:Panel>
