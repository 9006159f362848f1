<%@ Control Language="C#" Inherits="Prirador.SharePoint.MiniCalendar.DataToolPartTemplate, Prirador.SharePoint.MiniCalendar" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="Exchange" Namespace="Prirador.SharePoint.Exchange" Assembly="Prirador.SharePoint.MiniCalendar" %>
<%@ Register TagPrefix="FE" Namespace="Prirador.SharePoint.FilterExpression" Assembly="Prirador.SharePoint.FilterExpression" %>
<%@ Register TagPrefix="MC" TagName="ColorPicker" Src="ColorPicker.ascx" %>
<%@ Register TagPrefix="MC" TagName="SmallColorPicker" Src="SmallColorPicker.ascx" %>
<%-- Plainest form: the controls the code-behind names, each group in the panel the code shows or hides. --%>
<asp:Literal ID="ltrDataToolMessage" runat="server" />
<asp:Label ID="lblError" runat="server" />
<div id="lgdDSList" runat="server"></div><br />
<asp:DataGrid ID="grdSources" runat="server" AutoGenerateColumns="false" DataKeyField="ID">
  <Columns>
    <asp:BoundColumn DataField="Weight" />
    <asp:TemplateColumn><ItemTemplate><%# GetDSTitle((bool)Eval("AllowShow"), (string)Eval("Name"), (string)Eval("Type")) %></ItemTemplate></asp:TemplateColumn>
    <asp:TemplateColumn><ItemTemplate>
      <asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" />
      <asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" />
      <asp:LinkButton ID="lbUp" runat="server" CommandName="Up" CommandArgument='<%# Eval("Weight") %>' />
      <asp:LinkButton ID="lbDown" runat="server" CommandName="Down" CommandArgument='<%# Eval("Weight") %>' />
    </ItemTemplate></asp:TemplateColumn>
  </Columns>
</asp:DataGrid><br />
<asp:LinkButton ID="lbCreateNewDS" runat="server" /><br />
<asp:Panel ID="panDataSourceConfig" runat="server">
  <asp:Literal ID="ltrCreateEditMessage" runat="server" />
  <div id="lgdDGSettings" runat="server"></div><br />
  <asp:Panel ID="panDataSourceType" runat="server">
    <asp:RadioButtonList ID="rbDataSourceType" runat="server" AutoPostBack="true" /><br />
  </asp:Panel>
  <asp:Literal ID="ltrCalendarName" runat="server" />
  <asp:TextBox ID="txtSourceName" runat="server" /><br />
  <asp:CheckBox ID="cbShow" runat="server" /><br />
  <asp:CheckBox ID="ReadOnlyCheckBox" runat="server" /><br />
  <asp:Literal ID="ltDatasourceIconUrl" runat="server" />
  <asp:TextBox ID="tbDatasourceIconUrl" runat="server" /><br />
  <asp:Panel ID="panSPListDataSource" runat="server">
    <asp:Literal ID="ltrSelectSiteCollection" runat="server" />
    <asp:DropDownList ID="ddlSelectSiteCollection" runat="server" AutoPostBack="true" DataTextField="Name" DataValueField="ID" /><br />
    <asp:Panel ID="pnSiteCollectionTextBox" runat="server">
      <asp:TextBox ID="tbSiteCollection" runat="server" /><br />
      <asp:Button ID="btnTestSiteCollection" runat="server" /><br />
    </asp:Panel>
    <asp:Literal ID="ltrSelectSite" runat="server" />
    <asp:DropDownList ID="ddSelectSite" runat="server" AutoPostBack="true" DataTextField="Name" DataValueField="ID" /><br />
    <asp:Literal ID="ltrSelectList" runat="server" />
    <asp:DropDownList ID="ddSelectList" runat="server" AutoPostBack="true" DataTextField="Title" DataValueField="ID" /><br />
    <div id="divAudienceTargeting" runat="server">
      <asp:CheckBox ID="cbAudienceTargeting" runat="server" /><br />
    </div>
    <div id="divAttachments" runat="server">
      <asp:CheckBox ID="cbShowAttachments" runat="server" AutoPostBack="true" /><br />
      <asp:CheckBox ID="cbShowOnlyPictures" runat="server" /><br />
      <asp:CheckBox ID="cbShowPicturePreview" runat="server" /><br />
    </div>
    <div id="divEventColoring" runat="server">
      <asp:Literal ID="ltrEventColoringField" runat="server" />
      <asp:DropDownList ID="ddEventColoringField" runat="server" AutoPostBack="true" /><br />
      <asp:Repeater ID="repEventColoring" runat="server"><ItemTemplate>
  <asp:HiddenField ID="hfId" runat="server" Value='<%# Eval("Title") %>' />
  <asp:HiddenField ID="hfSmall" runat="server" Value='<%# Eval("Color") %>' />
  <%# Eval("Title") %> <MC:SmallColorPicker ID="smallColor" runat="server" /><br />
</ItemTemplate></asp:Repeater><br />
    </div>
  </asp:Panel>
  <asp:Panel ID="panSQLListDataSource" runat="server">
    <asp:Literal ID="ltrSelectSqlServer" runat="server" />
    <asp:TextBox ID="txtServerName" runat="server" /><br />
    <asp:CheckBox ID="cbUseTrustedConnection" runat="server" AutoPostBack="true" /><br />
    <asp:Literal ID="ltrSelectSqlUser" runat="server" />
    <asp:TextBox ID="txtUserName" runat="server" /><br />
    <asp:Literal ID="ltrSqlPassword" runat="server" />
    <asp:TextBox ID="txtSqlPassword" runat="server" TextMode="Password" /><br />
    <asp:Button ID="btnGetBases" runat="server" /><br />
    <asp:Literal ID="ltrSelectDataBase" runat="server" />
    <asp:DropDownList ID="ddSqlDataBase" runat="server" AutoPostBack="true" /><br />
    <asp:Literal ID="ltrSelectSqlTable" runat="server" />
    <asp:DropDownList ID="ddSqlTable" runat="server" AutoPostBack="true" /><br />
    <asp:Literal ID="ltrPrimaryKeyFieldSql" runat="server" />
    <asp:DropDownList ID="ddPrimaryKey" runat="server" /><br />
    <asp:Literal ID="ltrOrderByClause" runat="server" />
    <asp:TextBox ID="tbOrderByClause" runat="server" /><br />
  </asp:Panel>
  <asp:Panel ID="XmlDataSourcePanel" runat="server">
    <asp:Literal ID="ltrXmlFilePath" runat="server" />
    <asp:TextBox ID="tbXmlFilePath" runat="server" /><br />
    <asp:Literal ID="ltrItemsPath" runat="server" />
    <asp:TextBox ID="tbItemsPath" runat="server" /><br />
    <asp:Literal ID="ltrTitlePath" runat="server" />
    <asp:TextBox ID="tbTitlePath" runat="server" /><br />
    <asp:Literal ID="ltrStartDatePath" runat="server" />
    <asp:TextBox ID="tbStartDatePath" runat="server" /><br />
    <asp:Literal ID="ltrEndDatePath" runat="server" />
    <asp:TextBox ID="tbEndDatePath" runat="server" /><br />
    <asp:Literal ID="ltrIsAllDayPath" runat="server" />
    <asp:TextBox ID="tbIsAllDayPath" runat="server" /><br />
    <asp:Literal ID="ltrTooltipsPath" runat="server" />
    <asp:TextBox ID="tbTooltipsPath" runat="server" /><br />
    <asp:CheckBox ID="cbShowTooltipsFieldName" runat="server" /><br />
    <asp:Literal ID="ltXmlNamespaces" runat="server" />
    <asp:TextBox ID="tbXmlNamespaces" runat="server" /><br />
  </asp:Panel>
  <asp:Panel ID="ExchangeDataSourcePanel" runat="server">
    <asp:CheckBox ID="ExchangeTrustedConnection" runat="server" AutoPostBack="true" /><br />
    <asp:Literal ID="ExchangeUrlLabel" runat="server" />
    <asp:TextBox ID="ExchangeUrl" runat="server" /><br />
    <asp:Literal ID="ExchangeUserNameLabel" runat="server" />
    <asp:TextBox ID="ExchangeUserName" runat="server" /><br />
    <asp:Literal ID="ExchangePasswordLabel" runat="server" />
    <asp:TextBox ID="ExchangePassword" runat="server" /><br />
    <asp:Literal ID="ExchangeVersionLabel" runat="server" />
    <asp:DropDownList ID="ExchangeVersionList" runat="server"><asp:ListItem>Exchange2007_SP1</asp:ListItem><asp:ListItem>Exchange2010</asp:ListItem><asp:ListItem>Exchange2010_SP1</asp:ListItem><asp:ListItem>Exchange2010_SP2</asp:ListItem><asp:ListItem>Exchange2013</asp:ListItem><asp:ListItem>Exchange2013_SP1</asp:ListItem></asp:DropDownList><br />
    <asp:Button ID="ExchangeVerifyConnectionButton" runat="server" /><br />
    <asp:Label ID="ExchangeVerifyConnectionMessageLabel" runat="server" />
    <asp:Panel ID="ExchangeUserPanel" runat="server">
      <asp:Literal ID="ExchangeMailboxLabel" runat="server" />
      <Exchange:ExchangeUserEntityEditor ID="ExchangeUserMailbox" runat="server" /><br />
      <asp:Literal ID="ltrUserEntityEditorHelp" runat="server" />
    </asp:Panel>
    <asp:Literal ID="ltExProcessingPrivateEvents" runat="server" />
    <asp:RadioButtonList ID="rblExProcessingPrivateEvents" runat="server"><asp:ListItem Value="0" Selected="true" /><asp:ListItem Value="1" /><asp:ListItem Value="2" /></asp:RadioButtonList><br />
    <asp:CheckBox ID="cbEnableAppointmentAccept" runat="server" /><br />
  </asp:Panel>
  <asp:Panel ID="GoogleDataSourcePanel" runat="server">
    <asp:Literal ID="ltGoogleUserName" runat="server" />
    <asp:TextBox ID="tbGoogleUserName" runat="server" /><br />
    <asp:Literal ID="ltGooglePassword" runat="server" />
    <asp:TextBox ID="tbGooglePassword" runat="server" /><br />
    <asp:Button ID="btnGoogleTestConnection" runat="server" /><br />
    <asp:Label ID="lbGoogleConnectionTestResult" runat="server" />
    <asp:Literal ID="ltGoogleAvailableCalendars" runat="server" />
    <asp:DropDownList ID="ddlGoogleAvailableCalendars" runat="server" /><br />
  </asp:Panel>
  <asp:Panel ID="pnExternalDataSource" runat="server">
    <asp:Literal ID="ltEDSExternalDatasource" runat="server" />
    <SharePoint:EntityPicker ID="epEDSPicker" runat="server" /><br />
    <asp:Button ID="btnEDSTestConnection" runat="server" /><br />
    <asp:Label ID="lbEDSTestMessage" runat="server" />
    <asp:Literal ID="ltEDSPrimaryKey" runat="server" />
    <asp:DropDownList ID="ddlEDSPrimaryKey" runat="server" /><br />
  </asp:Panel>
  <asp:Panel ID="pnSPWSPanel" runat="server">
    <asp:Literal ID="ltSPWSSiteCollectionUrl" runat="server" />
    <asp:TextBox ID="tbSPWSSiteCollectionUrl" runat="server" /><br />
    <asp:Literal ID="ltSPWSAuthenticationType" runat="server" />
    <asp:DropDownList ID="ddlSPWSAuthenticationType" runat="server"><asp:ListItem>Ntlm</asp:ListItem><asp:ListItem>Kerberos</asp:ListItem><asp:ListItem>Basic</asp:ListItem></asp:DropDownList><br />
    <asp:CheckBox ID="cbSPWSAuthenticateAsCurrentUser" runat="server" AutoPostBack="true" /><br />
    <asp:Panel ID="pnSPWSCredentials" runat="server">
      <asp:Literal ID="ltSPWSLogin" runat="server" />
      <asp:TextBox ID="tbSPWSLogin" runat="server" /><br />
      <asp:Literal ID="ltSPWSPassword" runat="server" />
      <asp:TextBox ID="tbSPWSPassword" runat="server" /><br />
    </asp:Panel>
    <asp:Button ID="btnSPWSTestConnection" runat="server" /><br />
    <asp:Label ID="lbSPWSConnectionResult" runat="server" />
    <asp:Literal ID="ltSPWSList" runat="server" />
    <asp:DropDownList ID="ddlSPWSList" runat="server" AutoPostBack="true" /><br />
  </asp:Panel>
  <asp:Panel ID="DisplayFieldsPanel" runat="server">
    <asp:Literal ID="ltrDisplayColumn" runat="server" />
    <asp:DropDownList ID="ddDisplayField" runat="server" /><br />
    <asp:Literal ID="ltrDateTimeFields" runat="server" />
    <asp:Literal ID="ltrDateTimeFieldsMess" runat="server" />
    <asp:Literal ID="ltrStartField" runat="server" />
    <asp:DropDownList ID="ddStartField" runat="server" /><br />
    <asp:Literal ID="ltrEndField" runat="server" />
    <asp:DropDownList ID="ddEndField" runat="server" /><br />
    <asp:Literal ID="ltrTooltipColumn" runat="server" />
    <asp:DropDownList ID="ddToolTipField" runat="server" /><br />
    <asp:Literal ID="ltrSelectPercent" runat="server" />
    <asp:DropDownList ID="ddPercent" runat="server" AutoPostBack="true" /><br />
    <MC:ColorPicker ID="selectPercentColor" runat="server" /><br />
    <asp:Literal ID="ltrSelectPercentHeight" runat="server" />
    <asp:TextBox ID="txtPercentHeight" runat="server" /><br />
  </asp:Panel>
  <MC:ColorPicker ID="selectColorBackground" runat="server" /><br />
  <asp:Literal ID="ltrCollapseTooltip" runat="server" />
  <asp:HiddenField ID="hfTooltip" runat="server" />
  <div id="toolTipDiv" runat="server">
    <div id="divTooltipStd" runat="server"></div><br />
    <div id="divTooltipPro" runat="server">
      <asp:Literal ID="ltrAvailableColumns" runat="server" />
      <asp:ListBox ID="lstMouseOverField" runat="server" /><br />
      <asp:Button ID="btnFieldAllRight" runat="server" /><br />
      <asp:Button ID="btnFieldOneRight" runat="server" /><br />
      <asp:Button ID="btnFieldOneLeft" runat="server" /><br />
      <asp:Button ID="btnFieldAllLeft" runat="server" /><br />
      <asp:Button ID="btnFieldUp" runat="server" /><br />
      <asp:Button ID="btnFieldDown" runat="server" /><br />
      <asp:Literal ID="ltrDisplayColumns" runat="server" />
      <asp:ListBox ID="lstMouseOverSelectedField" runat="server" /><br />
    </div>
    <div id="divDisableTooltip" runat="server">
      <asp:CheckBox ID="cbDisableTooltip" runat="server" /><br />
    </div>
  </div>
  <asp:Literal ID="ltrAdvancedOptions" runat="server" />
  <asp:HiddenField ID="hfAdvanced" runat="server" />
  <div id="divAdvancedOptions" runat="server"></div><br />
  <asp:Literal ID="ltrFiltersOptions" runat="server" />
  <asp:HiddenField ID="hfFilters" runat="server" />
  <div id="divFilters" runat="server">
    <asp:Panel ID="panFilters" runat="server">
      <asp:RadioButtonList ID="rbFiltersType" runat="server" AutoPostBack="true" /><br />
      <asp:Panel ID="panFiltersView" runat="server">
        <asp:Literal ID="ltrSelectView" runat="server" />
        <asp:DropDownList ID="ddSelectView" runat="server" DataTextField="Title" DataValueField="ID" /><br />
      </asp:Panel>
      <asp:Panel ID="panFiltersAdvanced" runat="server">
        <FE:FilterExpressionBuilder ID="fBuilder" runat="server" /><br />
      </asp:Panel>
    </asp:Panel>
  </div>
  <asp:Button ID="btnSave" runat="server" /><br />
  <asp:Button ID="btnClose" runat="server" /><br />
</asp:Panel>
