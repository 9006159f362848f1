<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileDownloader.BulkDownloaderControl, Prirador.SharePoint.FileDownloader" %>
<%@ Register TagPrefix="fd" TagName="PriradorTree" Src="PriradorTree.ascx" %>
<%-- Plainest form: the controls the code-behind names. --%>
<asp:PlaceHolder ID="phLicense1" runat="server" />
<div>View <asp:DropDownList ID="ddlView" runat="server" AutoPostBack="true" /></div>
<asp:PlaceHolder ID="phTreeContent" runat="server"><fd:PriradorTree ID="priradorTree" runat="server" /></asp:PlaceHolder>
<div><asp:CheckBox ID="cbKeepStructure" runat="server" Text="Keep folder structure" />
  <asp:Button ID="btnOk" runat="server" Text="Download" /> <asp:Button ID="btnCancel" runat="server" Text="Cancel" /></div>
<div><asp:CheckBox ID="cbKeepStructureCln" runat="server" Text="Keep folder structure" />
  <asp:Button ID="btnOkCln" runat="server" Text="Download" /> <asp:Button ID="btnCancelCln" runat="server" Text="Cancel" /></div>
