<%@ Control Language="C#" Inherits="Prirador.SharePoint.PivotView.ActionsTPControl, Prirador.SharePoint.PivotView" %>
<asp:TextBox ID="tbActionName" runat="server" /><br /><asp:TextBox ID="tbActionDescr" runat="server" /><br /><asp:CheckBox ID="cbActionEnabled" runat="server" /><asp:CheckBox ID="cbOpenLinkInNewWindow" runat="server" />
