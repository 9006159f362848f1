<%@ Control Language="C#" Inherits="Prirador.SharePoint.FormExtender.PriradorFormExtenderUserControl, Prirador.SharePoint.FormExtender" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
<asp:Literal ID="ltTrialMessage" runat="server" /><br />
