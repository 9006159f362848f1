<%@ Control Language="C#" Inherits="Prirador.SharePoint.BulkEdit.AdvancedFilter.CamlBuilderControl, Prirador.SharePoint.BulkEdit" %>
<%@ Register TagPrefix="fx" Namespace="Prirador.SharePoint.FilterExpression" Assembly="Prirador.SharePoint.FilterExpression" %>
<%-- Plainest form: the filter builder whose CAML filters the tree. --%>
<fx:FilterExpressionBuilder ID="fBuilder" runat="server" />
