<%@ Page Language="C#" AutoEventWireup="true" Inherits="Prirador.KanbanTaskManager.Layouts.Prirador.KanbanTaskManager.Pages.Config, Prirador.KanbanTaskManager" %>
<html>
<head><title>Kanban settings</title></head>
<body>
<form id="form1" runat="server">
<table>
<tr id="errorMessageRow" runat="server"><td><asp:Label ID="errMsg" runat="server" /></td></tr>
<tr id="followSettingsRow" runat="server"><td><asp:CheckBox ID="cbFollowSettings" runat="server" AutoPostBack="true" Text="Follow settings" /></td></tr>
<tr id="showBoardsRow" runat="server"><td><div id="tabBoards" runat="server"></div></td></tr>
</table>
<asp:Panel ID="pnApp" runat="server"></asp:Panel><br />
<div id="divCSS" runat="server"></div><br />
<asp:Label ID="lbSolutionSettings" runat="server" /><br />
<asp:Label ID="lbSolutionSettingsDesc" runat="server" /><br />
<asp:CheckBox ID="cbDisableQuickBoard" runat="server" Text="Disable quick board" /><br />
<asp:CheckBox ID="cbDisableEventReceivers" runat="server" Text="Disable event receivers" /><br />
<asp:CheckBox ID="cbDisableContentSecurityPolicy" runat="server" Text="Disable the content security policy" /><br />
<asp:CheckBox ID="cbEnableDebugModule" runat="server" Text="Enable debug module" /><br />
<asp:Label ID="lbCustomCSS" runat="server" /><br />
<asp:TextBox ID="tbCustomCSS" runat="server" /><br />
<asp:Label ID="lbAlternateUrls" runat="server" /><br />
<asp:DropDownList ID="ddlAlternateUrls" runat="server" /><br />
<input type="hidden" id="hfAssigneeNotificationMsg" runat="server" /><br />
<input type="hidden" id="hfFollowSettings" runat="server" /><br />
<asp:Label ID="lbBoardSettings" runat="server" /><br />
<asp:Label ID="lbBoardSettingsDesc" runat="server" /><br />
<asp:Label ID="lbSwimlaneSettings" runat="server" /><br />
<asp:Label ID="lbSwimlaneSettingsDesc" runat="server" /><br />
<asp:CheckBox ID="cbSwimlaneAllowDrag" runat="server" Text="Swimlane allow drag" /><br />
<asp:CheckBox ID="cbSwimlaneAllowDragOverride" runat="server" Text="Override" /><br />
<asp:RadioButton ID="rbYesSwimlaneAllowDrag" runat="server" Text="Yes" /><br />
<asp:RadioButton ID="rbNoSwimlaneAllowDrag" runat="server" Text="No" /><br />
<asp:CheckBox ID="cbSwimlaneAllowChange" runat="server" Text="Swimlane allow change" /><br />
<asp:CheckBox ID="cbSwimlaneAllowChangeOverride" runat="server" Text="Override" /><br />
<asp:RadioButton ID="rbYesSwimlaneAllowChange" runat="server" Text="Yes" /><br />
<asp:RadioButton ID="rbNoSwimlaneAllowChange" runat="server" Text="No" /><br />
<asp:CheckBox ID="cbSwimlaneDisplayTotal" runat="server" Text="Swimlane display total" /><br />
<asp:CheckBox ID="cbSwimlaneDisplayTotalOverride" runat="server" Text="Override" /><br />
<asp:RadioButton ID="rbYesSwimlaneDisplayTotal" runat="server" Text="Yes" /><br />
<asp:RadioButton ID="rbNoSwimlaneDisplayTotal" runat="server" Text="No" /><br />
<asp:CheckBox ID="cbSwimlaneHideEmpty" runat="server" Text="Swimlane hide empty" /><br />
<asp:CheckBox ID="cbSwimlaneHideEmptyOverride" runat="server" Text="Override" /><br />
<asp:DropDownList ID="ddlSwimlaneHideEmpty" runat="server" /><br />
<asp:CheckBox ID="cbSwimlaneUseScroll" runat="server" Text="Swimlane use scroll" /><br />
<asp:CheckBox ID="cbSwimlaneUseScrollOverride" runat="server" Text="Override" /><br />
<asp:DropDownList ID="ddlSwimlaneUseScroll" runat="server" /><br />
<asp:Label ID="lbSortSettings" runat="server" /><br />
<asp:Label ID="lbSortSettingsDesc" runat="server" /><br />
<asp:CheckBox ID="cbSortSettingsOverride" runat="server" Text="Override" /><br />
<asp:DropDownList ID="ddlSortSettings" runat="server" /><br />
<asp:Label ID="lbCardSettings" runat="server" /><br />
<asp:Label ID="lbCardSettingsDesc" runat="server" /><br />
<asp:CheckBox ID="cbEditInlineOverride" runat="server" Text="Override" /><br />
<asp:CheckBox ID="cbEditInline" runat="server" Text="Edit inline" /><br />
<asp:RadioButton ID="rbYesEditInline" runat="server" Text="Yes" /><br />
<asp:RadioButton ID="rbNoEditInline" runat="server" Text="No" /><br />
<asp:CheckBox ID="cbCardFieldsHideEmptyOverride" runat="server" Text="Override" /><br />
<asp:CheckBox ID="cbCardFieldsHideEmpty" runat="server" Text="Card fields hide empty" /><br />
<asp:DropDownList ID="ddlCardFieldsHideEmpty" runat="server" /><br />
<asp:CheckBox ID="cbCalloutFieldsHideEmptyOverride" runat="server" Text="Override" /><br />
<asp:CheckBox ID="cbCalloutFieldsHideEmpty" runat="server" Text="Callout fields hide empty" /><br />
<asp:DropDownList ID="ddlCalloutFieldsHideEmpty" runat="server" /><br />
<asp:CheckBox ID="cbSendNotification" runat="server" Text="Send notification" /><br />
<asp:CheckBox ID="cbSendNotificationOverride" runat="server" Text="Override" /><br />
<asp:DropDownList ID="ddlSendNotification" runat="server" /><br />
<asp:CheckBox ID="cbOpenDblClick" runat="server" Text="Open a card on double click" /><br />
<asp:CheckBox ID="cbOpenDblClickOverride" runat="server" Text="Override" /><br />
<asp:DropDownList ID="ddlOpenDblClick" runat="server" /><br />
<asp:Label ID="lbAvatarUrl" runat="server" /><br />
<asp:TextBox ID="tbAvatarUrl" runat="server" /><br />
<asp:CheckBox ID="cbAvatarUrlOverride" runat="server" Text="Override" /><br />
<asp:CheckBox ID="cbAllowCreateTaskC" runat="server" Text="Allow quick task creation" /><br />
<asp:CheckBox ID="cbAllowCreateTaskCOverride" runat="server" Text="Override" /><br />
<asp:RadioButton ID="rbYesAllowCreateTaskC" runat="server" Text="Yes" /><br />
<asp:RadioButton ID="rbNoAllowCreateTaskC" runat="server" Text="No" /><br />
<asp:Label ID="lbFirstDayOfWeek" runat="server" /><br />
<asp:CheckBox ID="cbFirstDayOfWeekOverride" runat="server" Text="Override" /><br />
<asp:DropDownList ID="ddlFirstDayOfWeek" runat="server" /><br />
<asp:CheckBox ID="cbAllowCreateTask" runat="server" Text="Allow creating tasks" /><br />
<asp:CheckBox ID="cbAllowCreateTaskOverride" runat="server" Text="Override" /><br />
<asp:DropDownList ID="ddlAllowCreateTask" runat="server" /><br />
<asp:CheckBox ID="cbUseSPForm" runat="server" Text="Use the SharePoint form" /><br />
<asp:CheckBox ID="cbUseSPFormOverride" runat="server" Text="Override" /><br />
<asp:DropDownList ID="ddlUseSPForm" runat="server" /><br />
<asp:CheckBox ID="cbUseScroll" runat="server" Text="Use scroll" /><br />
<asp:CheckBox ID="cbUseScrollOverride" runat="server" Text="Override" /><br />
<asp:DropDownList ID="ddlUseScroll" runat="server" /><br />
<asp:CheckBox ID="cbDisableDrag" runat="server" Text="Disable drag" /><br />
<asp:CheckBox ID="cbDisableDragOverride" runat="server" Text="Override" /><br />
<asp:DropDownList ID="ddlDisableDrag" runat="server" /><br />
<asp:Button ID="btnOk" runat="server" Text="OK" /><br />
<asp:Button ID="btnCancel" runat="server" Text="Cancel" /><br />
<asp:Button ID="btRemove" runat="server" Text="Reset settings" /><br />
<asp:FileUpload ID="fuImport" runat="server" /><br />
<asp:Button ID="btnImport" runat="server" Text="Import" /><br />
<asp:Button ID="btnImport1" runat="server" Text="Import" /><br />
<asp:Button ID="btnExport" runat="server" Text="Export" /><br />
<asp:HiddenField ID="hfWebUrl" runat="server" /><br />
<asp:HiddenField ID="hfBtnImportID" runat="server" /><br />
<asp:HiddenField ID="hfFuImportID" runat="server" />
</form>
</body>
</html>
