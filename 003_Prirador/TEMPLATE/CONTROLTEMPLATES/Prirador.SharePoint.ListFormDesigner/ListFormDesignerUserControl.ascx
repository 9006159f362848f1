<%@ Control Language="C#" Inherits="Prirador.SharePoint.ListFormDesigner.ListFormDesignerUserControl, Prirador.SharePoint.ListFormDesigner" %>
<%@ Register TagPrefix="bf" Namespace="Prirador.BusinessFoundation.MetaForm" Assembly="Prirador.SharePoint.ListFormDesigner" %>
<asp:Label ID="lbMessage" runat="server" Visible="false" />
<div><asp:Button ID="btnOk" runat="server" /> <asp:Button ID="btnCancel" runat="server" CausesValidation="false" /></div>
<bf:FormRenderer ID="fRenderer" runat="server" />
<div><asp:Button ID="btnOk2" runat="server" /> <asp:Button ID="btnCancel2" runat="server" CausesValidation="false" /></div>
