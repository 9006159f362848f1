<%@ Page Language="C#" Inherits="Prirador.SharePoint.PivotView.CacheSettingsManager, Prirador.SharePoint.PivotView" %>
<html><head runat="server"><title>PivotView cache manager</title></head><body><form id="form1" runat="server">
<asp:PlaceHolder ID="phInnerControl1" runat="server" />
<asp:Panel ID="pnlToolbar" runat="server" />
<asp:Panel ID="pnlSchedule" runat="server" />
<asp:Literal ID="checkBoxIDsArray" runat="server" />
</form></body></html>
