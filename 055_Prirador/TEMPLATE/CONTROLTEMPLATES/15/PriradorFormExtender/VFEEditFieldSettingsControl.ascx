<%@ Control Language="C#" Inherits="Prirador.SharePoint.FormExtender.VFEEditFieldSettingsControl, Prirador.SharePoint.FormExtender" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="fe" Namespace="Prirador.SharePoint.FilterExpression" Assembly="Prirador.SharePoint.FilterExpression" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
<asp:DropDownList ID="ddlListFields" runat="server" /><br />
<asp:Literal ID="ltFieldOrder" runat="server" /><br />
<asp:TextBox ID="tbRowIndexInTab" runat="server" /><br />
<asp:TextBox ID="tbFieldTooltip" runat="server" /><br />
<asp:CheckBox ID="cbReplaceDatePicker" runat="server" /><br />
<asp:CheckBox ID="cbShowOnlyAllowedItems" runat="server" /><br />
<asp:RadioButton ID="rbThisField" runat="server" /><br />
<asp:RadioButton ID="rbUseOtherField" runat="server" /><br />
<asp:RadioButtonList ID="rblVFSec" runat="server" /><br />
<asp:RadioButtonList ID="rblNFSec" runat="server" /><br />
<asp:RadioButtonList ID="rblEFSec" runat="server" /><br />
<asp:Label ID="lbVErrorMessage" runat="server" /><br />
<asp:Label ID="lbNErrorMessage" runat="server" /><br />
<asp:Label ID="lbEErrorMessage" runat="server" /><br />
<asp:RadioButtonList ID="rblACSettings" runat="server" /><br />
<asp:DropDownList ID="ddlValidators" runat="server" /><br />
<asp:DropDownList ID="ddlACList" runat="server" /><br />
<asp:DropDownList ID="ddlACField" runat="server" /><br />
<asp:Literal ID="ltTabName" runat="server" /><br />
<asp:HiddenField ID="hfTabName" runat="server" /><br />
<asp:Button ID="btnSave" runat="server" Text="Save" CausesValidation="false" /><br />
<asp:Button ID="btnCancel" runat="server" Text="Cancel" CausesValidation="false" /><br />
<SharePoint:PeopleEditor ID="peViewUsers" runat="server" MultiSelect="true" /><br />
<SharePoint:PeopleEditor ID="peNewUsers" runat="server" MultiSelect="true" /><br />
<SharePoint:PeopleEditor ID="peEditUsers" runat="server" MultiSelect="true" /><br />
<asp:CheckBoxList ID="cblViewGroups" runat="server" /><br />
<asp:CheckBoxList ID="cblNewGroups" runat="server" /><br />
<asp:CheckBoxList ID="cblEditGroups" runat="server" /><br />
<table><tr id="trNewForm" runat="server"><td></td></tr></table><br />
<table><tr id="trEditForm" runat="server"><td></td></tr></table><br />
<div id="divViewComment" runat="server"></div><br />
<div id="divNewComment" runat="server"></div><br />
<div id="divEditComment" runat="server"></div><br />
<asp:TextBox ID="tbFieldLabelColumnWidth" runat="server" /><br />
<asp:Label ID="lbFieldLabelColumnWidth" runat="server" /><br />
<asp:TextBox ID="tbFieldValueColumnWidth" runat="server" /><br />
<asp:Label ID="lbFieldValueColumnWidth" runat="server" /><br />
<div id="divFVCaml" runat="server"></div><br />
<fe:FilterExpressionBuilder ID="fvBuilder" runat="server" /><br />
<div id="divFECaml" runat="server"></div><br />
<fe:FilterExpressionBuilder ID="feBuilder" runat="server" /><br />
<table><tr id="trFEClientFilter" runat="server"><td></td></tr></table><br />
<table><tr id="trFNClientFilter" runat="server"><td></td></tr></table><br />
<div id="divFEClientFilter" runat="server"></div><br />
<fe:FilterExpressionBuilder ID="feClientBuilder" runat="server" /><br />
<div id="divFNClientFilter" runat="server"></div><br />
<fe:FilterExpressionBuilder ID="fnClientBuilder" runat="server" /><br />
