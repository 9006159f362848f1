<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileDownloader.ControlTemplates.FDEditToolPart, Prirador.SharePoint.FileDownloader" %>
<%@ Register TagPrefix="fd" TagName="FieldsPicker" Src="/_controltemplates/15/Prirador.SharePoint.FileDownloader/FieldsPicker.ascx" %>
<%@ Register TagPrefix="fd" TagName="ViewsPicker" Src="/_controltemplates/15/Prirador.SharePoint.FileDownloader/ViewsPicker.ascx" %>
<%-- Plainest form: the controls the code-behind names, one a line. --%>
<div><asp:Label ID="lblSiteUrl" runat="server" /> <asp:TextBox ID="txbSiteUrl" runat="server" /> <asp:Button ID="btnApplySite" runat="server" /></div>
<div><asp:Label ID="lblList" runat="server" /> <asp:DropDownList ID="ddlList" runat="server" AutoPostBack="true" /></div>
<div><asp:Label ID="lblView" runat="server" /> <asp:DropDownList ID="ddlViews" runat="server" /></div>
<div><asp:Label ID="lblAllowedViews" runat="server" /> <fd:ViewsPicker ID="viewsPicker" runat="server" /></div>
<div><asp:Label ID="lblFilter" runat="server" /> <asp:CheckBox ID="cbEnableFilter" runat="server" /></div>
<div><asp:Label ID="lblFastSearch" runat="server" /> <asp:CheckBox ID="cbEnableFastSearch" runat="server" /> <fd:FieldsPicker ID="fieldsPicker" runat="server" /></div>
<div><asp:Label ID="lblFastSearchViews" runat="server" /> <asp:DropDownList ID="ddlFastSearchViews" runat="server" /></div>
<div><asp:Label ID="lblTaxonomyPicker" runat="server" /> <asp:CheckBox ID="cbTaxonomyPicker" runat="server" /></div>
<div><asp:Label ID="lblFileSize" runat="server" /> <asp:TextBox ID="txbFileSize" runat="server" /></div>
<div><asp:Label ID="lblDisplayedFieldName" runat="server" /> <asp:DropDownList ID="ddlDisplayedField" runat="server" /></div>
<div><asp:Label ID="lblEnableLink" runat="server" /> <asp:CheckBox ID="cbEnableLink" runat="server" /></div>
<div><asp:Label ID="lblShowFileSize" runat="server" /> <asp:CheckBox ID="cbShowFileSize" runat="server" /></div>
<div><asp:Label ID="lblItemCount" runat="server" /> <asp:TextBox ID="txbItemCount" runat="server" /></div>
