<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileCopyMove.AdvancedFilter.CamlBuilderControl, Prirador.SharePoint.FileCopyMove" %>
<%@ Register TagPrefix="fx" Namespace="Prirador.SharePoint.FilterExpression" Assembly="Prirador.SharePoint.FilterExpression" %>
<%-- Plainest form: the filter builder whose CAML filters the source tree. --%>
<fx:FilterExpressionBuilder ID="fBuilder" runat="server" />
