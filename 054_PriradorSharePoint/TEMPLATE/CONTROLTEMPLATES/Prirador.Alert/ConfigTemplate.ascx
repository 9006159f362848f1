<%@ Control Language="C#" Inherits="Prirador.SharePoint.Alert.Templates.ConfigTemplate, Prirador.SharePoint.AlertWebPart" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="FE" Namespace="Prirador.SharePoint.FilterExpression" Assembly="Prirador.SharePoint.FilterExpression" %>
<SharePoint:ToolBar ID="toolBarCreate" runat="server" CssClass="ms-menutoolbar"><Template_Buttons>
  <SharePoint:SPLinkButton ID="lbCreate" runat="server" /> <asp:Label ID="litWarning" runat="server" />
</Template_Buttons></SharePoint:ToolBar>
<asp:TextBox ID="tbFind" runat="server" /> <asp:LinkButton ID="lbFind" runat="server" Text="Find" />
<asp:LinkButton ID="lbEditItem" runat="server" style="display:none" /><asp:LinkButton ID="lbDeleteItem" runat="server" style="display:none" />
<SharePoint:SPGridViewPager ID="grdPagerTop" runat="server" GridViewId="grdMain" />
<SharePoint:SPGridView ID="grdMain" runat="server" AllowPaging="true" PageSize="20" />
<div id="divPager" runat="server"><SharePoint:SPGridViewPager ID="grdPager" runat="server" GridViewId="grdMain" /> <asp:DropDownList ID="ddlPageIndex" runat="server" AutoPostBack="true" /></div>
<asp:Label ID="lblErrorMessage" runat="server" ForeColor="Red" />
<table id="tblEditItem" runat="server"><tr runat="server"><td runat="server">
<ul>
  <li id="tabGeneral" runat="server"><asp:LinkButton ID="GeneralLink" runat="server" /></li>
  <li id="tabRecepients" runat="server"><asp:LinkButton ID="RecepientsLink" runat="server" /></li>
  <li id="tabMessage" runat="server"><asp:LinkButton ID="MessageLink" runat="server" /></li>
  <li id="tabOptions" runat="server"><asp:LinkButton ID="OptionsLink" runat="server" /></li>
</ul>
<asp:Panel ID="GeneralPanel" runat="server"><table>
  <tr><td><asp:Literal ID="ltrTitle" runat="server" /></td><td><asp:TextBox ID="txtTitle" runat="server" /></td></tr>
  <tr><td><asp:Literal ID="ltrEnabled" runat="server" /></td><td><asp:RadioButtonList ID="rbList" runat="server" /></td></tr>
  <tr><td><asp:Literal ID="ltrSelectCommunication" runat="server" /></td><td><asp:RadioButtonList ID="rbCommType" runat="server" AutoPostBack="true" /> <asp:DropDownList ID="ddCommunications" runat="server" /></td></tr>
  <tr><td><asp:Literal ID="ltrTargetWeb" runat="server" /></td><td><asp:DropDownList ID="ddWebs" runat="server" AutoPostBack="true" /></td></tr>
  <tr><td><asp:Literal ID="ltrList" runat="server" /></td><td><asp:DropDownList ID="ddLists" runat="server" AutoPostBack="true" /></td></tr>
  <tr><td><asp:Literal ID="ltrTrigger" runat="server" /></td><td><asp:DropDownList ID="ddTriggerType" runat="server" AutoPostBack="true" /></td></tr>
  <tr id="trRemindGeneralSettings" runat="server"><td runat="server"><asp:Literal ID="ltrRemindGeneralType" runat="server" /></td><td runat="server"><asp:DropDownList ID="ddRemindGeneralType" runat="server" AutoPostBack="true" /></td></tr>
  <tr id="trRemindSettings" runat="server"><td runat="server"><asp:Literal ID="ltrRemindSettings" runat="server" /></td><td runat="server"><asp:DropDownList ID="ddRemindType" runat="server" /> <asp:TextBox ID="txtRemindTime" runat="server" Columns="4" /> <asp:Literal ID="ltrRemindUnit" runat="server" />
    <asp:CompareValidator ID="cvRemindTime" runat="server" ControlToValidate="txtRemindTime" Operator="DataTypeCheck" Type="Integer" ValidationGroup="alerts_config" Text="*" /></td></tr>
  <tr id="trRemindTomorrow" runat="server"><td runat="server"><asp:Literal ID="ltrRemindTomorrow" runat="server" /></td><td runat="server"><asp:DropDownList ID="ddTomHour" runat="server" /> <asp:DropDownList ID="ddTomMins" runat="server" /></td></tr>
  <tr id="trRemindDueField" runat="server"><td runat="server"><asp:Literal ID="ltrRemindDueField" runat="server" /></td><td runat="server"><asp:DropDownList ID="ddRemindDueField" runat="server" /></td></tr>
  <tr><td><asp:Literal ID="ltrEmailFreq" runat="server" /></td><td><asp:DropDownList ID="ddEmailFreq" runat="server" /> <asp:CheckBox ID="cbCombineSumNotif" runat="server" /></td></tr>
  <tr><td><asp:Literal ID="ltrQueryType" runat="server" /></td><td><asp:RadioButtonList ID="rbQueryType" runat="server" AutoPostBack="true" /></td></tr>
  <tr id="trAlertListViewRow" runat="server"><td runat="server"><asp:Literal ID="ltrAlertListView" runat="server" /></td><td runat="server"><asp:DropDownList ID="ddAlertListView" runat="server" DataTextField="Title" DataValueField="Title" /></td></tr>
  <tr id="trAlertAdvancedFilter" runat="server"><td runat="server" colspan="2"><FE:FilterExpressionBuilder ID="fBuilder" runat="server" /></td></tr>
</table></asp:Panel>
<asp:Panel ID="RecepientsPanel" runat="server"><table>
  <tr><td><asp:Literal ID="ltrRecipType" runat="server" /></td><td><asp:DropDownList ID="ddRecipType" runat="server" AutoPostBack="true" /> <asp:Label ID="ltrRecipTypeHelp" runat="server" /></td></tr>
  <tr id="trFixedRecepients" runat="server"><td runat="server"><asp:Literal ID="ltrFixedRecip" runat="server" /></td><td runat="server"><asp:TextBox ID="txtFixedList" runat="server" Columns="60" /> <asp:Label ID="ltrFixedListMess" runat="server" /><br />
    <asp:Literal ID="ltrSpUsers" runat="server" /> <asp:ListBox ID="lbSpUsers" runat="server" SelectionMode="Multiple" /> <asp:Button ID="btnAddUser" runat="server" /></td></tr>
  <tr id="trContactsRecepientsSite" runat="server"><td runat="server"><asp:Literal ID="ltrContactsListSite" runat="server" /></td><td runat="server"><asp:DropDownList ID="ddWebsContacts" runat="server" AutoPostBack="true" /></td></tr>
  <tr id="trContactsRecepientsList" runat="server"><td runat="server"><asp:Literal ID="ltrContactsList" runat="server" /></td><td runat="server"><asp:DropDownList ID="ddListsContacts" runat="server" AutoPostBack="true" /></td></tr>
  <tr id="trContactsRecepientsView" runat="server"><td runat="server"><asp:Literal ID="ltrContactsListView" runat="server" /></td><td runat="server"><asp:DropDownList ID="ddViwesContacts" runat="server" DataTextField="Title" DataValueField="Title" /> <asp:Label ID="ltrContactsListViewWarning" runat="server" /></td></tr>
  <tr id="trAllGroupsRecepients" runat="server"><td runat="server"><asp:Literal ID="ltrAllGroupsRecepients" runat="server" /></td><td runat="server"><asp:DropDownList ID="ddAllGroupRecepients" runat="server" /></td></tr>
  <tr id="trLookupRecipientsType" runat="server"><td runat="server"><asp:Literal ID="ltrLookupRecipientsType" runat="server" /></td><td runat="server"><asp:RadioButtonList ID="rbLookupRecType" runat="server" AutoPostBack="true" /></td></tr>
  <tr id="trLookupRecipientsField" runat="server"><td runat="server"><asp:Literal ID="ltrLookupRecipientField" runat="server" /></td><td runat="server"><asp:DropDownList ID="ddLookupRecipientField" runat="server" /> <asp:Label ID="lblLookupRecFieldHelp" runat="server" /></td></tr>
  <tr id="trSmsPhoneField" runat="server"><td runat="server"><asp:Literal ID="ltrSmsPhoneField" runat="server" /></td><td runat="server"><asp:DropDownList ID="ddSmsPhoneField" runat="server" /> <asp:Label ID="ltrSmsPhoneFieldHelp" runat="server" /></td></tr>
</table></asp:Panel>
<asp:Panel ID="MessagePanel" runat="server"><table>
  <tr><td colspan="2"><asp:Literal ID="ltrMessTemplate" runat="server" /> <asp:Literal ID="ltrMessTemplateType" runat="server" /></td></tr>
  <tr id="trSubject1" runat="server"><td runat="server" colspan="2"><asp:Literal ID="ltrSubject" runat="server" /></td></tr>
  <tr id="trSubject2" runat="server"><td runat="server" colspan="2"><asp:TextBox ID="txtSubject" runat="server" Columns="80" /></td></tr>
  <tr><td><asp:Literal ID="ltrMessBody" runat="server" /><br /><asp:PlaceHolder ID="ftbEditorPlace" runat="server" /><asp:TextBox ID="txtSmsBody" runat="server" TextMode="MultiLine" Rows="6" Columns="60" /><br /><asp:Label ID="lblHelp" runat="server" /></td>
    <td><asp:Literal ID="ltrQuickInsert" runat="server" /></td></tr>
  <tr><td colspan="2"><asp:Literal ID="ltrHeaderBody" runat="server" /><asp:PlaceHolder ID="ftbHeaderEditorPlace" runat="server" /></td></tr>
  <tr><td colspan="2"><asp:Literal ID="ltrFooterBody" runat="server" /><asp:PlaceHolder ID="ftbFooterEditorPlace" runat="server" /></td></tr>
  <tr><td colspan="2"><asp:CheckBox ID="cbIncludeAttachments" runat="server" /></td></tr>
</table></asp:Panel>
<asp:Panel ID="OptionsPanel" runat="server"><table>
  <tr><td><asp:Literal ID="ltrExternalHostPath" runat="server" /></td><td><asp:TextBox ID="txtExternalHostPath" runat="server" /> <asp:Label ID="ltrExternalHostPathHelp" runat="server" /></td></tr>
  <tr><td><asp:Literal ID="ltrUseScheduling" runat="server" /></td><td><asp:CheckBox ID="cbUseScheduling" runat="server" AutoPostBack="true" /></td></tr>
  <tr><td><asp:Literal ID="ltrStartTime" runat="server" /></td><td><asp:DropDownList ID="ddStartHour" runat="server" /> <asp:DropDownList ID="ddStartMin" runat="server" /> <asp:Label ID="ltrStartMessage" runat="server" /></td></tr>
  <tr><td><asp:Literal ID="ltrEndTime" runat="server" /></td><td><asp:DropDownList ID="ddEndHour" runat="server" /> <asp:DropDownList ID="ddEndMin" runat="server" /> <asp:Label ID="ltrEndMessage" runat="server" /></td></tr>
  <tr><td><asp:Literal ID="ltrWeekDays" runat="server" /></td><td><asp:CheckBoxList ID="cbWeekDays" runat="server" RepeatDirection="Horizontal" /></td></tr>
</table></asp:Panel>
</td></tr></table>
<SharePoint:ToolBar ID="toolBarSaveBack" runat="server" CssClass="ms-menutoolbar"><Template_Buttons>
  <SharePoint:SPLinkButton ID="lbSave" runat="server" /> <SharePoint:SPLinkButton ID="lbBack" runat="server" CausesValidation="false" />
</Template_Buttons></SharePoint:ToolBar>
