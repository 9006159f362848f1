<%@ Page Language="C#" Inherits="Prirador.CA.WLM.SubscriptionPage, Prirador.CA.WLM" %>
<%-- Plainest form: Prirador subscriptions; ?a=clean clears the subscription records. --%>
<html>
<head><title>Prirador subscriptions</title></head>
<body>
<form id="aspnetForm" runat="server">
  <p>Prirador subscriptions are kept in the hidden list "Prirador Subscriptions List" of Central Administration.
     <a href="SubscriptionPage.aspx?a=clean">Clear them</a>.</p>
</form>
</body>
</html>
