<%@ Control Language="C#" Inherits="Prirador.SharePoint.ListFormDesigner.SmartTableLayoutItemPropertiesControl, Prirador.SharePoint.ListFormDesigner" %>
<asp:Literal ID="Literal1" runat="server" Text="Field " />
<asp:DropDownList ID="ddField" runat="server" />
<asp:Label ID="lblSourceName" runat="server" />
