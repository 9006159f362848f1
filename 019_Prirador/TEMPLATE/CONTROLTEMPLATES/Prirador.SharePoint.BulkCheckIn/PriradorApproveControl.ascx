<%@ Control Language="C#" Inherits="Prirador.SharePoint.BulkCheckIn.PriradorApproveControl, Prirador.SharePoint.BulkCheckIn" %>
<%-- Plainest form: the status to give the items (the values are SPModerationStatusType's) and the comment. --%>
<asp:RadioButtonList ID="rblApprove" runat="server">
  <asp:ListItem Value="0" Text="Approved" Selected="True" />
  <asp:ListItem Value="1" Text="Rejected" />
  <asp:ListItem Value="2" Text="Pending" />
</asp:RadioButtonList>
Comment <asp:TextBox ID="tbxComment" runat="server" TextMode="MultiLine" />
