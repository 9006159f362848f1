<%@ Control Language="C#" Inherits="Prirador.SharePoint.PivotView.ToolParts.CollectionTPControl, Prirador.SharePoint.PivotView" %>
<asp:Label ID="lblName" runat="server" /><br /><asp:TextBox ID="tbxName" runat="server" />
