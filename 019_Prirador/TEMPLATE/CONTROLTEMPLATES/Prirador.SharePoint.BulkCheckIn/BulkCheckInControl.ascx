<%@ Control Language="C#" Inherits="Prirador.SharePoint.BulkCheckIn.BulkCheckInControl, Prirador.SharePoint.BulkCheckIn" %>
<%@ Register TagPrefix="bc" TagName="PriradorTree" Src="~/_controltemplates/Prirador.SharePoint.BulkCheckIn/PriradorTree.ascx" %>
<%@ Register TagPrefix="bc" TagName="PriradorCheckInControl" Src="~/_controltemplates/Prirador.SharePoint.BulkCheckIn/PriradorCheckInControl.ascx" %>
<%-- Plainest form: the buttons above and below the tree of checked-out files, the view, and the check-in options. --%>
<asp:PlaceHolder ID="phLicense1" runat="server" />
<asp:Panel ID="pnlApproveAlert" runat="server">Content approval is on for this list: the files checked in wait for approval.</asp:Panel>
<p><asp:Button ID="btnCheckIn" runat="server" /> <asp:Button ID="btnDiscard" runat="server" /> <asp:Button ID="btnCancel" runat="server" /></p>
<p><asp:DropDownList ID="ddlView" runat="server" AutoPostBack="true" /></p>
<asp:PlaceHolder ID="phTreeContent" runat="server"><bc:PriradorTree ID="priradorTree" runat="server" /></asp:PlaceHolder>
<bc:PriradorCheckInControl ID="priradorCheckInControl" runat="server" />
<p><asp:Button ID="btnCheckInCln" runat="server" /> <asp:Button ID="btnDiscardCln" runat="server" /> <asp:Button ID="btnCancelCln" runat="server" /></p>
