<%@ Page Language="C#" Inherits="Prirador.SharePoint.ZipUtility.Layouts.PriradorZipUtility.UnzipSettings, Prirador.SharePoint.ZipUtility" %>
<%-- Plainest form: the default unzip options of the web, or of a list (?ListId=); the controls the code-behind names. --%>
<html>
<head><title>Zip Utility Settings</title></head>
<body>
<form id="aspnetForm" runat="server">
  <p><asp:HyperLink ID="hlBackToSettings" runat="server" /></p>
  <asp:Panel ID="pnMessage" runat="server"><asp:Label ID="lbMessage" runat="server" /></asp:Panel>
  <asp:Panel ID="pnOptions" runat="server">
    <p><asp:CheckBox ID="cbOverwriteFiles" runat="server" /></p>
    <p><asp:CheckBox ID="cbRemoveArchiveAfterExtracting" runat="server" /></p>
    <p><asp:CheckBox ID="cbKeepOriginalCMTime" runat="server" /></p>
  </asp:Panel>
  <asp:Panel ID="pnButtons" runat="server"><asp:Button ID="btnSave" runat="server" /> <asp:Button ID="btnCancel" runat="server" /></asp:Panel>
</form>
</body>
</html>
