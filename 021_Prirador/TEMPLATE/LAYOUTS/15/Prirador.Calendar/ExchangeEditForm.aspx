<%@ Page Language="C#" Inherits="Prirador.SharePoint.Forms.ExchangeEditForm, Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="uc" TagName="ExchangeEditControl" Src="~/_controltemplates/15/Prirador.Calendar/ExchangeEditControl.ascx" %>
<%-- Plainest form: the Exchange appointment editor (?ds=source id&sk=web part storage key&source=page URL&id=appointment id). --%>
<html><head><title>Edit appointment</title></head><body>
<form id="aspnetForm" runat="server">
<asp:PlaceHolder ID="PlaceHolderMain" runat="server"><uc:ExchangeEditControl ID="ExchangeEditCtrl" runat="server" DataSource="<%# DataSource %>" /></asp:PlaceHolder>
</form></body></html>
