<%@ Control Language="C#" Inherits="Prirador.SharePoint.BulkCheckIn.PriradorCheckInControl, Prirador.SharePoint.BulkCheckIn" %>
<%-- Plainest form: the version to check in as (the values are SPCheckinType's), keeping the files checked out, and the comment. --%>
<asp:Label ID="lblVersionType" runat="server" />
<asp:RadioButtonList ID="rblVersionType" runat="server" AutoPostBack="true">
  <asp:ListItem Value="0" Text="Minor version (draft)" Selected="True" />
  <asp:ListItem Value="1" Text="Major version (publish)" />
  <asp:ListItem Value="2" Text="Overwrite the current minor version" />
</asp:RadioButtonList>
Keep the files checked out
<asp:RadioButtonList ID="rblKeepCheckedOut" runat="server" RepeatDirection="Horizontal">
  <asp:ListItem Value="1" Text="Yes" />
  <asp:ListItem Value="0" Text="No" Selected="True" />
</asp:RadioButtonList>
Comment <asp:TextBox ID="tbxCheckinDescription" runat="server" TextMode="MultiLine" />
