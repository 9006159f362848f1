<%@ Control Language="C#" Inherits="Prirador.SharePoint.BulkCheckIn.BulkApproveControl, Prirador.SharePoint.BulkCheckIn" %>
<%@ Register TagPrefix="bc" TagName="PriradorTree" Src="~/_controltemplates/Prirador.SharePoint.BulkCheckIn/PriradorTree.ascx" %>
<%@ Register TagPrefix="bc" TagName="PriradorApproveControl" Src="~/_controltemplates/Prirador.SharePoint.BulkCheckIn/PriradorApproveControl.ascx" %>
<%-- Plainest form: the buttons above and below the tree of items to approve, the view, and approve or reject with a comment. --%>
<asp:PlaceHolder ID="phLicense1" runat="server" />
<p><asp:Button ID="btnOk" runat="server" /> <asp:Button ID="btnCancel" runat="server" /></p>
<p><asp:DropDownList ID="ddlView" runat="server" AutoPostBack="true" /></p>
<asp:PlaceHolder ID="phTreeContent" runat="server"><bc:PriradorTree ID="priradorTree" runat="server" /></asp:PlaceHolder>
<bc:PriradorApproveControl ID="priradorApproveControl" runat="server" />
<p><asp:Button ID="btnOkCln" runat="server" /> <asp:Button ID="btnCancelCln" runat="server" /></p>
