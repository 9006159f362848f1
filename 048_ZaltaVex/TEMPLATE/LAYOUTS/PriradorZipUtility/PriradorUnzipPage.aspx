<%@ Page Language="C#" Inherits="Prirador.SharePoint.ZipUtility.Layouts.PriradorZipUtility.PriradorUnzipPage, Prirador.SharePoint.ZipUtility" %>
<%-- Plainest form: unpack the archive(s) ?listId=&itemId= into their library; the controls the code-behind names. --%>
<html>
<head runat="server"><title>Unpack archive</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:PlaceHolder ID="PlaceHolderMain" runat="server">
    <asp:Panel ID="pnTop" runat="server" />
    <asp:Panel ID="pnMessage" runat="server"><asp:Label ID="lbMessage" runat="server" Visible="false" /></asp:Panel>
    <asp:Panel ID="pnOptions" runat="server">
      <p><asp:CheckBox ID="cbOverwriteFiles" runat="server" /></p>
      <p><asp:CheckBox ID="cbRemoveArchiveAfterExtracting" runat="server" /></p>
      <p><asp:CheckBox ID="cbKeepOriginalCMTime" runat="server" /></p>
      <p><asp:Literal ID="ltPassword" runat="server" /> <asp:TextBox ID="tbPassword" TextMode="Password" runat="server" /></p>
    </asp:Panel>
    <asp:Panel ID="pnButtons" runat="server"><asp:Button ID="btnExtract" runat="server" /> <asp:Button ID="btnCancel" runat="server" /></asp:Panel>
  </asp:PlaceHolder>
</form>
</body>
</html>
