<%@ Control Language="C#" Inherits="Prirador.SharePoint.PivotView.ToolParts.PivotSettingsTPControl, Prirador.SharePoint.PivotView" %>
<asp:Label ID="lblPivotDfltView" runat="server" /><br /><asp:RadioButtonList ID="rblPivotDfltView" runat="server"><asp:ListItem Value="Grid" Selected="True" /><asp:ListItem Value="Graph" /></asp:RadioButtonList>
