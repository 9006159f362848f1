<%@ Control Language="C#" Inherits="Prirador.SharePoint.Calendar.Templates.CalendarDataToolPartTemplate, Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="cal" Namespace="Prirador.SharePoint.Calendar.Templates" Assembly="Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="fe" Namespace="Prirador.SharePoint.FilterExpression" Assembly="Prirador.SharePoint.FilterExpression" %>
<%@ Register TagPrefix="xp" Namespace="Prirador.SharePoint.Calendar.ExchangePicker" Assembly="Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="uc" TagName="ColorPicker" Src="~/_controltemplates/15/Prirador.Calendar/ColorPicker.ascx" %>
<%@ Register TagPrefix="uc" TagName="SmallColorPicker" Src="~/_controltemplates/15/Prirador.Calendar/SmallColorPicker.ascx" %>
<%-- Plainest form: the controls the code-behind uses. --%>
<asp:Literal ID="ltrDataToolMessage" runat="server"></asp:Literal>
<asp:Literal ID="ltrCreateEditMessage" runat="server"></asp:Literal>
<asp:Literal ID="ltrCalendarName" runat="server"></asp:Literal>
<asp:Literal ID="ltrSelectSite" runat="server"></asp:Literal>
<asp:Literal ID="ltrSelectSiteCollection" runat="server"></asp:Literal>
<asp:Literal ID="ltrSelectList" runat="server"></asp:Literal>
<asp:Literal ID="ltrDisplayColumn" runat="server"></asp:Literal>
<asp:Literal ID="ltrDateTimeFields" runat="server"></asp:Literal>
<asp:Literal ID="ltrDateTimeFieldsMess" runat="server"></asp:Literal>
<asp:Literal ID="ltrStartField" runat="server"></asp:Literal>
<asp:Literal ID="ltrEndField" runat="server"></asp:Literal>
<asp:Literal ID="ltrUsersGroupsReadOnly" runat="server"></asp:Literal>
<asp:Literal ID="ltrExReadOnlyForUsersGroups" runat="server"></asp:Literal>
<asp:Literal ID="ltrSelectSqlServer" runat="server"></asp:Literal>
<asp:Literal ID="ltrSelectSqlUser" runat="server"></asp:Literal>
<asp:Literal ID="ltrSqlPassword" runat="server"></asp:Literal>
<asp:Literal ID="ltrSelectDataBase" runat="server"></asp:Literal>
<asp:Literal ID="ltrSelectSqlTable" runat="server"></asp:Literal>
<asp:Literal ID="ltrPrimaryKeyFieldSql" runat="server"></asp:Literal>
<asp:Literal ID="ltrTooltipColumn" runat="server"></asp:Literal>
<asp:Panel ID="panDataSourceConfig" runat="server"><fe:FilterExpressionBuilder ID="fBuilder" runat="server" /></asp:Panel>
<asp:Panel ID="panSPListDataSource" runat="server"></asp:Panel>
<asp:TextBox ID="txtSourceName" runat="server"></asp:TextBox>
<asp:DataGrid ID="grdSources" runat="server"><Columns><asp:BoundColumn DataField="Name" HeaderText="Name" /><asp:TemplateColumn><ItemTemplate><asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" /><asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" /><asp:LinkButton ID="lbDown" runat="server" CommandName="Down" /><asp:LinkButton ID="lbUp" runat="server" CommandName="Up" /></ItemTemplate></asp:TemplateColumn></Columns></asp:DataGrid>
<asp:DropDownList ID="ddSelectSite" runat="server" AutoPostBack="true" DataTextField="Name" DataValueField="ID"></asp:DropDownList>
<asp:DropDownList ID="ddlSelectSiteCollection" runat="server" AutoPostBack="true" DataTextField="Name" DataValueField="ID"></asp:DropDownList>
<asp:Panel ID="pnSiteCollectionTextBox" runat="server"></asp:Panel>
<asp:TextBox ID="tbSiteCollection" runat="server"></asp:TextBox>
<asp:Button ID="btnTestSiteCollection" runat="server"></asp:Button>
<asp:Panel ID="pnSelectSite" runat="server"></asp:Panel>
<asp:DropDownList ID="ddSelectList" runat="server" AutoPostBack="true" DataTextField="Title" DataValueField="ID"></asp:DropDownList>
<asp:DropDownList ID="ddDisplayField" runat="server"></asp:DropDownList>
<asp:DropDownList ID="ddStartField" runat="server"></asp:DropDownList>
<asp:DropDownList ID="ddEndField" runat="server"></asp:DropDownList>
<asp:Button ID="btnSave" runat="server"></asp:Button>
<asp:Button ID="btnClose" runat="server"></asp:Button>
<asp:LinkButton ID="lbCreateNewDS" runat="server"></asp:LinkButton>
<asp:CheckBox ID="cbShow" runat="server"></asp:CheckBox>
<asp:CheckBox ID="ReadOnlyCheckBox" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbDisableOpenDeleteFromTooltip" runat="server"></asp:CheckBox>
<asp:RadioButtonList ID="rbDataSourceType" runat="server"></asp:RadioButtonList>
<asp:Literal ID="ltDatasourceIconUrl" runat="server"></asp:Literal>
<asp:TextBox ID="tbDatasourceIconUrl" runat="server"></asp:TextBox>
<asp:Panel ID="panSQLListDataSource" runat="server"></asp:Panel>
<asp:TextBox ID="txtServerName" runat="server"></asp:TextBox>
<asp:TextBox ID="txtUserName" runat="server"></asp:TextBox>
<asp:TextBox ID="txtSqlPassword" runat="server" TextMode="Password"></asp:TextBox>
<asp:DropDownList ID="ddSqlDataBase" runat="server"></asp:DropDownList>
<asp:Button ID="btnGetBases" runat="server"></asp:Button>
<asp:DropDownList ID="ddSqlTable" runat="server"></asp:DropDownList>
<asp:Literal ID="ltrOrderByClause" runat="server"></asp:Literal>
<asp:TextBox ID="tbOrderByClause" runat="server"></asp:TextBox>
<asp:Label ID="lblError" runat="server"></asp:Label>
<SharePoint:PeopleEditor ID="peUsersGroupsReadOnly" runat="server" />
<SharePoint:PeopleEditor ID="peExReadOnlyForUsersGroups" runat="server" />
<asp:DropDownList ID="ddPrimaryKey" runat="server"></asp:DropDownList>
<div id="lgdDSList" runat="server"></div>
<div id="lgdDGSettings" runat="server"></div>
<asp:DropDownList ID="ddToolTipField" runat="server"></asp:DropDownList>
<asp:Panel ID="panDataSourceType" runat="server"></asp:Panel>
<asp:Panel ID="XmlDataSourcePanel" runat="server"></asp:Panel>
<asp:TextBox ID="tbXmlFilePath" runat="server"></asp:TextBox>
<asp:Literal ID="ltrXmlFilePath" runat="server"></asp:Literal>
<asp:TextBox ID="tbItemsPath" runat="server"></asp:TextBox>
<asp:Literal ID="ltrItemsPath" runat="server"></asp:Literal>
<asp:TextBox ID="tbTitlePath" runat="server"></asp:TextBox>
<asp:Literal ID="ltrTitlePath" runat="server"></asp:Literal>
<asp:TextBox ID="tbStartDatePath" runat="server"></asp:TextBox>
<asp:Literal ID="ltrStartDatePath" runat="server"></asp:Literal>
<asp:TextBox ID="tbEndDatePath" runat="server"></asp:TextBox>
<asp:Literal ID="ltrEndDatePath" runat="server"></asp:Literal>
<asp:TextBox ID="tbIsAllDayPath" runat="server"></asp:TextBox>
<asp:Literal ID="ltrIsAllDayPath" runat="server"></asp:Literal>
<asp:TextBox ID="tbTooltipsPath" runat="server"></asp:TextBox>
<asp:Literal ID="ltrTooltipsPath" runat="server"></asp:Literal>
<asp:CheckBox ID="cbShowTooltipsFieldName" runat="server"></asp:CheckBox>
<asp:Literal ID="ltXmlNamespaces" runat="server"></asp:Literal>
<asp:TextBox ID="tbXmlNamespaces" runat="server"></asp:TextBox>
<asp:Literal ID="ltExProcessingPrivateEvents" runat="server"></asp:Literal>
<asp:RadioButtonList ID="rblExProcessingPrivateEvents" runat="server"><asp:ListItem Value="0" Selected="True" /><asp:ListItem Value="1" /><asp:ListItem Value="2" /></asp:RadioButtonList>
<asp:ListBox ID="lstMouseOverField" runat="server"></asp:ListBox>
<asp:ListBox ID="lstMouseOverSelectedField" runat="server"></asp:ListBox>
<asp:Button ID="btnFieldAllRight" runat="server"></asp:Button>
<asp:Button ID="btnFieldOneRight" runat="server"></asp:Button>
<asp:Button ID="btnFieldOneLeft" runat="server"></asp:Button>
<asp:Button ID="btnFieldAllLeft" runat="server"></asp:Button>
<asp:Button ID="btnFieldUp" runat="server"></asp:Button>
<asp:Button ID="btnFieldDown" runat="server"></asp:Button>
<asp:Panel ID="pnNewFormFields" runat="server"></asp:Panel>
<asp:Literal ID="ltSelectNewFormFields" runat="server"></asp:Literal>
<asp:Literal ID="ltNewFormAvailableColumns" runat="server"></asp:Literal>
<asp:Literal ID="ltNewFormSelectedColumns" runat="server"></asp:Literal>
<asp:ListBox ID="lbNewFormAvailableColumns" runat="server"></asp:ListBox>
<asp:Button ID="btnNewFormAllToRight" runat="server"></asp:Button>
<asp:Button ID="btnNewFormOneToRight" runat="server"></asp:Button>
<asp:Button ID="btnNewFormOneToLeft" runat="server"></asp:Button>
<asp:Button ID="btnNewFormAllToLeft" runat="server"></asp:Button>
<asp:ListBox ID="lbNewFormSelectedColumns" runat="server"></asp:ListBox>
<asp:Button ID="btnNewFormFieldUp" runat="server"></asp:Button>
<asp:Button ID="btnNewFormFieldDown" runat="server"></asp:Button>
<div id="divTooltipStd" runat="server"></div>
<div id="divTooltipPro" runat="server"></div>
<div id="divDisableTooltip" runat="server"></div>
<asp:CheckBox ID="cbDisableTooltip" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbShowDEFormsInPopup" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbHideEDLink" runat="server"></asp:CheckBox>
<asp:Literal ID="ltrAvailableColumns" runat="server"></asp:Literal>
<asp:Literal ID="ltrDisplayColumns" runat="server"></asp:Literal>
<asp:CheckBox ID="cbShowAttachments" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbShowOnlyPictures" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbShowPicturePreview" runat="server"></asp:CheckBox>
<div id="divAttachments" runat="server"></div>
<asp:Literal ID="ltrSelectView" runat="server"></asp:Literal>
<asp:DropDownList ID="ddSelectView" runat="server" DataTextField="Title" DataValueField="ID"></asp:DropDownList>
<asp:CheckBox ID="cbUseTrustedConnection" runat="server"></asp:CheckBox>
<div id="divAudienceTargeting" runat="server"><asp:CheckBox ID="cbAudienceTargeting" runat="server"></asp:CheckBox></div>
<uc:ColorPicker ID="selectColorBackground" runat="server" />
<asp:Literal ID="ltrSelectPercent" runat="server"></asp:Literal>
<asp:DropDownList ID="ddPercent" runat="server"></asp:DropDownList>
<uc:ColorPicker ID="selectPercentColor" runat="server" />
<asp:Literal ID="ltrSelectPercentHeight" runat="server"></asp:Literal>
<asp:TextBox ID="txtPercentHeight" runat="server"></asp:TextBox>
<div id="divEventColoring" runat="server"></div>
<div id="divTaskPercent" runat="server"></div>
<asp:Literal ID="ltrEventColoringField" runat="server"></asp:Literal>
<asp:DropDownList ID="ddEventColoringField" runat="server"></asp:DropDownList>
<asp:Repeater ID="repEventColoring" runat="server"><ItemTemplate><div><%# Eval("Title") %> <asp:HiddenField ID="hfId" runat="server" Value='<%# Eval("ID") %>' /><asp:HiddenField ID="hfSmall" runat="server" /><uc:SmallColorPicker ID="smallColor" runat="server" /></div></ItemTemplate></asp:Repeater>
<div id="toolTipDiv" runat="server"></div>
<asp:Literal ID="ltrCollapseTooltip" runat="server"></asp:Literal>
<div id="divAdvancedOptions" runat="server"></div>
<asp:Literal ID="ltrAdvancedOptions" runat="server"></asp:Literal>
<asp:Panel ID="panFilters" runat="server"></asp:Panel>
<div id="divFilters" runat="server"></div>
<asp:Literal ID="ltrFiltersOptions" runat="server"></asp:Literal>
<asp:Panel ID="pnListColumnUserFilter" runat="server"></asp:Panel>
<asp:Literal ID="ltListColumnUserFilter" runat="server"></asp:Literal>
<asp:DropDownList ID="ddlListColumnUserFilter" runat="server"></asp:DropDownList>
<asp:HiddenField ID="hfTooltip" runat="server"></asp:HiddenField>
<asp:HiddenField ID="hfAdvanced" runat="server"></asp:HiddenField>
<asp:HiddenField ID="hfFilters" runat="server"></asp:HiddenField>
<asp:RadioButtonList ID="rbFiltersType" runat="server"><asp:ListItem Value="0" Selected="True" /><asp:ListItem Value="1" /><asp:ListItem Value="2" /></asp:RadioButtonList>
<asp:Panel ID="panFiltersView" runat="server"></asp:Panel>
<asp:Panel ID="panFiltersAdvanced" runat="server"></asp:Panel>

<asp:Panel ID="ExchangeDataSourcePanel" runat="server"></asp:Panel>
<asp:CheckBox ID="ExchangeTrustedConnection" runat="server"></asp:CheckBox>
<asp:Literal ID="ExchangeUrlLabel" runat="server"></asp:Literal>
<asp:TextBox ID="ExchangeUrl" runat="server"></asp:TextBox>
<asp:Literal ID="ExchangeUserNameLabel" runat="server"></asp:Literal>
<asp:TextBox ID="ExchangeUserName" runat="server"></asp:TextBox>
<asp:Literal ID="ExchangePasswordLabel" runat="server"></asp:Literal>
<asp:TextBox ID="ExchangePassword" runat="server"></asp:TextBox>
<asp:Button ID="ExchangeVerifyConnectionButton" runat="server"></asp:Button>
<asp:Label ID="ExchangeVerifyConnectionMessageLabel" runat="server"></asp:Label>
<asp:Panel ID="ExchangeUserPanel" runat="server"></asp:Panel>
<asp:DropDownList ID="ExchangeVersionList" runat="server"></asp:DropDownList>
<xp:ExchangeUserEntityEditor ID="ExchangeUserMailbox" runat="server" />
<asp:Literal ID="ExchangeMailboxLabel" runat="server"></asp:Literal>
<asp:Literal ID="ltrUserEntityEditorHelp" runat="server"></asp:Literal>
<asp:Literal ID="ExchangeVersionLabel" runat="server"></asp:Literal>
<asp:CheckBox ID="cbEnableAppointmentAccept" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbHideCancelledEvents" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbExchangeDisplayAttachmentUrls" runat="server"></asp:CheckBox>
<asp:Literal ID="ltExchangePublicFolderPath" runat="server"></asp:Literal>
<asp:TextBox ID="tbExchangePublicFolderPath" runat="server"></asp:TextBox>
<div id="divExchangeColoring" runat="server"></div>
<asp:Literal ID="ltrExchangeColoringField" runat="server"></asp:Literal>
<asp:DropDownList ID="ddExchangeColoringField" runat="server"></asp:DropDownList>
<asp:Literal ID="ltrExchangeFieldColors" runat="server"></asp:Literal>
<asp:DataList ID="dlExchangeFieldColors" runat="server"><ItemTemplate><asp:TextBox ID="tbExchangeFieldValue" runat="server" /><uc:ColorPicker ID="scExchangeValueColor" runat="server" /></ItemTemplate></asp:DataList>
<asp:LinkButton ID="lbAddExchangeEventColor" runat="server"></asp:LinkButton>
<asp:Panel ID="GoogleDataSourcePanel" runat="server"></asp:Panel>
<asp:Literal ID="ltGoogleUserName" runat="server"></asp:Literal>
<asp:TextBox ID="tbGoogleUserName" runat="server"></asp:TextBox>
<asp:Label ID="lbGoogleConnectionTestResult" runat="server"></asp:Label>
<asp:Button ID="btnGoogleTestConnection" runat="server"></asp:Button>
<asp:Literal ID="ltGoogleAccessToken" runat="server"></asp:Literal>
<asp:TextBox ID="tbGoogleAccessToken" runat="server"></asp:TextBox>
<asp:Literal ID="ltGoogleRefreshToken" runat="server"></asp:Literal>
<asp:TextBox ID="tbGoogleRefreshToken" runat="server"></asp:TextBox>
<asp:Button ID="btnGetGoogleTokens" runat="server"></asp:Button>
<asp:Literal ID="ltGoogleAvailableCalendars" runat="server"></asp:Literal>
<asp:DropDownList ID="ddlGoogleAvailableCalendars" runat="server"></asp:DropDownList>
<asp:Panel ID="pnExternalDataSource" runat="server"></asp:Panel>
<asp:Literal ID="ltEDSExternalDatasource" runat="server"></asp:Literal>
<asp:Label ID="lbEDSTestMessage" runat="server"></asp:Label>
<asp:Button ID="btnEDSTestConnection" runat="server"></asp:Button>
<SharePoint:EntityPicker ID="epEDSPicker" runat="server" />
<asp:Literal ID="ltEDSPrimaryKey" runat="server"></asp:Literal>
<asp:DropDownList ID="ddlEDSPrimaryKey" runat="server"></asp:DropDownList>
<asp:Panel ID="pnSPWSPanel" runat="server"></asp:Panel>
<asp:Literal ID="ltSPWSSiteCollectionUrl" runat="server"></asp:Literal>
<asp:TextBox ID="tbSPWSSiteCollectionUrl" runat="server"></asp:TextBox>
<asp:CheckBox ID="cbSPWSAuthenticateAsCurrentUser" runat="server"></asp:CheckBox>
<asp:Panel ID="pnSPWSCredentials" runat="server"></asp:Panel>
<asp:Literal ID="ltSPWSLogin" runat="server"></asp:Literal>
<asp:TextBox ID="tbSPWSLogin" runat="server"></asp:TextBox>
<asp:Literal ID="ltSPWSPassword" runat="server"></asp:Literal>
<asp:TextBox ID="tbSPWSPassword" runat="server"></asp:TextBox>
<asp:Label ID="lbSPWSConnectionResult" runat="server"></asp:Label>
<asp:Button ID="btnSPWSTestConnection" runat="server"></asp:Button>
<asp:Literal ID="ltSPWSList" runat="server"></asp:Literal>
<asp:DropDownList ID="ddlSPWSList" runat="server"></asp:DropDownList>
<asp:Literal ID="ltSPWSAuthenticationType" runat="server"></asp:Literal>
<asp:DropDownList ID="ddlSPWSAuthenticationType" runat="server"></asp:DropDownList>
<asp:Panel ID="pnSalesForce" runat="server"></asp:Panel>
<asp:Literal ID="ltSalesForceUserName" runat="server"></asp:Literal>
<asp:TextBox ID="tbSalesForceUserName" runat="server"></asp:TextBox>
<asp:Literal ID="ltSalesForceInstanceUrl" runat="server"></asp:Literal>
<asp:TextBox ID="tbSalesForceInstanceUrl" runat="server"></asp:TextBox>
<asp:Button ID="btGetSalesForceTokens" runat="server"></asp:Button>
<asp:Literal ID="ltSalesForceAccessToken" runat="server"></asp:Literal>
<asp:TextBox ID="tbSalesForceAccessToken" runat="server"></asp:TextBox>
<asp:Literal ID="ltSalesForceRefreshToken" runat="server"></asp:Literal>
<asp:TextBox ID="tbSalesForceRefreshToken" runat="server"></asp:TextBox>
<asp:Label ID="lbSalesForceConnectionTestResult" runat="server"></asp:Label>
<asp:Panel ID="DisplayFieldsPanel" runat="server"></asp:Panel>
