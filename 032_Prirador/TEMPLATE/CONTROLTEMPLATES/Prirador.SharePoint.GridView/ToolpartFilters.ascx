<%@ Control Language="C#" Inherits="Prirador.SharePoint.GridView.Templates.ToolpartFilterSettingsTemplate, Prirador.SharePoint.GridView" %>
<%@ Register TagPrefix="fe" Namespace="Prirador.SharePoint.FilterExpression" Assembly="Prirador.SharePoint.FilterExpression" %>
<%-- Plainest form: the filter builder (CAML for a list, SQL for a table) and its clear button. --%>
<asp:UpdatePanel ID="upPanel" UpdateMode="Conditional" runat="server"><ContentTemplate>
  <asp:Panel ID="panelMain" runat="server">
    <fe:FilterExpressionBuilder ID="fBuilder" runat="server" />
    <asp:Button ID="btnClearFilters" Text="Clear filters" runat="server" />
  </asp:Panel>
  <asp:Label ID="lblNotSupported" Visible="false" runat="server" />
</ContentTemplate></asp:UpdatePanel>
