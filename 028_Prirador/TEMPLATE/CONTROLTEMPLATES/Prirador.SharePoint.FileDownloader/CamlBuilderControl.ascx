<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileDownloader.AdvancedFilter.CamlBuilderControl, Prirador.SharePoint.FileDownloader" %>
<%@ Register TagPrefix="fx" Namespace="Prirador.SharePoint.FilterExpression" Assembly="Prirador.SharePoint.FilterExpression" %>
<%-- Plainest form: the filter builder shown and hidden by hideShow. --%>
<a id="aShow" href="javascript:hideShow('aShow')" style="display:none">Filter</a>
<div id="divFilterExpression" style="display:block"><a id="aHide" href="javascript:hideShow('aHide')">Hide</a>
  <fx:FilterExpressionBuilder ID="fBuilder" runat="server" /> <asp:Button ID="btnCamlQuery" runat="server" Text="Filter" />
</div>
