<%@ Control Language="C#" Inherits="Prirador.SharePoint.FormExtender.VFETabSettingsControl, Prirador.SharePoint.FormExtender" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="fe" Namespace="Prirador.SharePoint.FilterExpression" Assembly="Prirador.SharePoint.FilterExpression" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
<asp:Literal ID="ltTabNames" runat="server" /><br />
<asp:ListBox ID="lbTabNames" runat="server" SelectionMode="Multiple" /><br />
<asp:LinkButton ID="ibDeleteTab" runat="server" Text="Delete tab" CausesValidation="false" /><br />
<asp:ImageButton ID="ibUpTab" runat="server" ImageUrl="/_layouts/15/images/PriradorFormExtender/attention.gif" CausesValidation="false" /><br />
<asp:ImageButton ID="ibDownTab" runat="server" ImageUrl="/_layouts/15/images/PriradorFormExtender/attention.gif" CausesValidation="false" /><br />
<asp:TextBox ID="tbNewTabName" runat="server" /><br />
<asp:LinkButton ID="lbAddTab" runat="server" Text="Add tab" CausesValidation="false" /><br />
<asp:Image ID="imAddTab" runat="server" /><br />
<asp:ListBox ID="lbAvailableFields" runat="server" SelectionMode="Multiple" /><br />
<asp:ImageButton ID="ibMoveFieldLeft" runat="server" ImageUrl="/_layouts/15/images/PriradorFormExtender/attention.gif" CausesValidation="false" /><br />
<asp:ImageButton ID="ibMoveFieldRight" runat="server" ImageUrl="/_layouts/15/images/PriradorFormExtender/attention.gif" CausesValidation="false" /><br />
<asp:ListBox ID="lbFieldsInCurrentTab" runat="server" SelectionMode="Multiple" /><br />
<asp:ImageButton ID="ibFieldUp" runat="server" ImageUrl="/_layouts/15/images/PriradorFormExtender/attention.gif" CausesValidation="false" /><br />
<asp:ImageButton ID="ibFieldDown" runat="server" ImageUrl="/_layouts/15/images/PriradorFormExtender/attention.gif" CausesValidation="false" /><br />
<asp:LinkButton ID="lbRenameTab" runat="server" Text="Rename tab" CausesValidation="false" /><br />
<div id="divRenameTab" runat="server"></div><br />
<asp:TextBox ID="tbRenamedTabName" runat="server" /><br />
<asp:ImageButton ID="ibSaveRenamedButton" runat="server" ImageUrl="/_layouts/15/images/PriradorFormExtender/attention.gif" CausesValidation="false" /><br />
<asp:ImageButton ID="ibCancelButtonRename" runat="server" ImageUrl="/_layouts/15/images/PriradorFormExtender/attention.gif" CausesValidation="false" /><br />
<asp:DropDownList ID="ddlTabsTheme" runat="server" /><br />
<asp:CheckBox ID="cbHideEmptyTabs" runat="server" /><br />
<asp:CheckBox ID="cbShowTabsAsBlocks" runat="server" /><br />
<asp:Literal ID="ltPTabName" runat="server" /><br />
<table><tr id="trPTH" runat="server"><td></td></tr></table><br />
<table><tr id="trPTC" runat="server"><td></td></tr></table><br />
<table><tr id="trFDH" runat="server"><td></td></tr></table><br />
<table><tr id="trFDC" runat="server"><td></td></tr></table><br />
<asp:RadioButtonList ID="rblTSViewForm" runat="server" /><br />
<asp:CheckBoxList ID="cblTSViewForm" runat="server" /><br />
<SharePoint:PeopleEditor ID="peTSViewForm" runat="server" MultiSelect="true" /><br />
<asp:RadioButtonList ID="rblTSEditForm" runat="server" /><br />
<asp:CheckBoxList ID="cblTSEditForm" runat="server" /><br />
<SharePoint:PeopleEditor ID="peTSEditForm" runat="server" MultiSelect="true" /><br />
<asp:RadioButtonList ID="rblTSNewForm" runat="server" /><br />
<asp:CheckBoxList ID="cblTSNewForm" runat="server" /><br />
<SharePoint:PeopleEditor ID="peTSNewForm" runat="server" MultiSelect="true" /><br />
<asp:Button ID="btnSaveTSSettings" runat="server" Text="Save tab settings" CausesValidation="false" /><br />
<asp:Button ID="btnCancel2" runat="server" Text="Cancel2" CausesValidation="false" /><br />
<asp:Button ID="btnCancel" runat="server" Text="Cancel" CausesValidation="false" /><br />
<asp:Button ID="btnSave2" runat="server" Text="Save2" CausesValidation="false" /><br />
<fe:FilterExpressionBuilder ID="ftvBuilder" runat="server" /><br />
<fe:FilterExpressionBuilder ID="fteBuilder" runat="server" /><br />
<div id="divTVCaml" runat="server"></div><br />
<div id="divTECaml" runat="server"></div><br />
<asp:Repeater ID="rpTabColumns" runat="server" />
