<%@ Control Language="C#" Inherits="Prirador.SharePoint.PivotView.AboutTPControl, Prirador.SharePoint.PivotView" %>
<asp:PlaceHolder ID="phLicense" runat="server" />
