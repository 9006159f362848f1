<%@ Page Language="C#" Inherits="Prirador.SharePoint.PivotView.CacheSettings, Prirador.SharePoint.PivotView" %>
<%@ Register TagPrefix="pv" Namespace="Prirador.SharePoint.PivotView" Assembly="Prirador.SharePoint.PivotView" %>
<html><head runat="server"><title>PivotView cache settings</title></head><body><form id="form1" runat="server">
<asp:Label ID="lblStep1" runat="server" /> <asp:Label ID="lblStep1Descr" runat="server" /><br /><asp:TextBox ID="tbxWebPartPageUrl1" runat="server" /><br />
<asp:Label ID="lblStep2" runat="server" /> <asp:Label ID="lblStep2Descr" runat="server" /><br /><asp:DropDownList ID="ddlWebPartsOnPage" runat="server" /><br />
<asp:Label ID="lblStep3" runat="server" /> <asp:Label ID="lblStep3Descr" runat="server" /><br /><pv:TimeControl ID="vTimeControl" runat="server" /><br />
<asp:Button ID="btnOK" Text="OK" runat="server" /> <asp:Button ID="btnCancel" Text="Cancel" runat="server" />
</form></body></html>
