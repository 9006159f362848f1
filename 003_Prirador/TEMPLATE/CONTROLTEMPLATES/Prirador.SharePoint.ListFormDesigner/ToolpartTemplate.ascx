<%@ Control Language="C#" Inherits="Prirador.SharePoint.ListFormDesigner.ToolpartTemplate, Prirador.SharePoint.ListFormDesigner" %>
<div>List<br /><asp:DropDownList ID="ddlList" runat="server" AutoPostBack="true" /></div>
<div>Form<br /><asp:DropDownList ID="ddlListForms" runat="server" /></div>
<div>Save button text<br /><asp:TextBox ID="tbSaveButtonText" runat="server" /></div>
<div>Cancel button text<br /><asp:TextBox ID="tbCancelButtonText" runat="server" /></div>
