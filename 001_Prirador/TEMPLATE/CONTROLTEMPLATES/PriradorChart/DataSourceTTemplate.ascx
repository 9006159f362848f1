<%@ Control Language="C#" Inherits="Prirador.SharePoint.Chart.DataSourceTTemplate, Prirador.SharePoint.Chart" %>
<%@ Register TagPrefix="vch" TagName="ColorPicker" Src="ColorPicker.ascx" %>
<%@ Register TagPrefix="vch" TagName="FontSettingsControl" Src="FontSettingsControl.ascx" %>
<%@ Register TagPrefix="vch" Namespace="Prirador.SharePoint.Chart" Assembly="Prirador.SharePoint.Chart" %>
<script type="text/javascript">
function VChart_CollapseExpand(imgId, panelId, imagesPath) {
  var panel = document.getElementById(panelId), show = panel.style.display == 'none';
  panel.style.display = show ? 'block' : 'none';
  document.getElementById(imgId).src = imagesPath + (show ? 'minusxp.gif' : 'plusxp.gif');
}
</script>
<asp:UpdatePanel ID="upChartType" runat="server"><ContentTemplate>
  <asp:Literal ID="ltChartType" runat="server" /> <asp:DropDownList ID="ddlChartType" runat="server" AutoPostBack="true" /><br />
  <asp:CheckBox ID="cbEnableChartPrinting" runat="server" /><br />
  <asp:CheckBox ID="cbEnableChartExporting" runat="server" /><br />
  <asp:CheckBox ID="cbEnableChartZoom" runat="server" /><br />
  <asp:CheckBox ID="cbDrawStackedChart" runat="server" /><br />
  <asp:CheckBox ID="cbFillToZero" runat="server" /><br />
  <asp:CheckBox ID="cbHighlightDataPoints" runat="server" /><br />
  <asp:Literal ID="ltChartWidth" runat="server" /> <asp:TextBox ID="tbChartWidth" runat="server" Columns="4" />
  <asp:Literal ID="ltChartHeight" runat="server" /> <asp:TextBox ID="tbChartHeight" runat="server" Columns="4" />
  <asp:Panel ID="pnPieChartProps" runat="server">
    <asp:Literal ID="ltPieChartDiameter" runat="server" /> <asp:TextBox ID="tbPieChartDiameter" runat="server" Columns="4" />
    <asp:Literal ID="ltPieChartSliceMargin" runat="server" /> <asp:TextBox ID="tbPieChartSliceMargin" runat="server" Columns="4" />
  </asp:Panel>
  <asp:Panel ID="pnBarChartProps" runat="server">
    <asp:Literal ID="ltBarChartOrientation" runat="server" /> <asp:DropDownList ID="ddlBarChartOrientation" runat="server" />
    <asp:Literal ID="ltBarWidth" runat="server" /> <asp:TextBox ID="tbBarWidth" runat="server" Columns="4" />
    <asp:Literal ID="ltBarPadding" runat="server" /> <asp:TextBox ID="tbBarPadding" runat="server" Columns="4" />
    <asp:Literal ID="ltBarMargin" runat="server" /> <asp:TextBox ID="tbBarMargin" runat="server" Columns="4" />
  </asp:Panel>
  <asp:CheckBox ID="cbShowChartTitle" runat="server" /><br />
  <asp:Literal ID="ltChartTitleText" runat="server" /> <asp:TextBox ID="tbChartTitleText" runat="server" />
  <asp:Literal ID="ltChartTitlePosition" runat="server" /> <asp:DropDownList ID="ddlChartTitlePosition" runat="server" /><br />
  <asp:CheckBox ID="cbShowChartLegend" runat="server" />
  <asp:Literal ID="ltChartLegendPosition" runat="server" /> <asp:DropDownList ID="ddlChartLegendPosition" runat="server" />
</ContentTemplate></asp:UpdatePanel>

<div id="divExpGridProp" runat="server"><asp:Image ID="imExpGridProp" runat="server" /> <asp:Literal ID="ltExpGridProp" runat="server" /></div>
<asp:Panel ID="pnExpGridProp" runat="server">
  <asp:UpdatePanel ID="upGridProperties" runat="server"><ContentTemplate>
    <vch:ColorPicker ID="cpChartBgColor" runat="server" />
    <asp:CheckBox ID="cbDrawGridLines" runat="server" />
    <vch:ColorPicker ID="cpGridLinesColor" runat="server" />
    <asp:Literal ID="ltGridLineWidth" runat="server" /> <asp:TextBox ID="tbGridLineWidth" runat="server" Columns="3" />
    <vch:ColorPicker ID="cpGridBorderColor" runat="server" />
    <asp:Literal ID="ltGridBorderWidth" runat="server" /> <asp:TextBox ID="tbGridBorderWidth" runat="server" Columns="3" />
    <asp:CheckBox ID="cbDrawGridShadow" runat="server" />
  </ContentTemplate></asp:UpdatePanel>
</asp:Panel>

<div id="divExpAxesProp" runat="server"><asp:Image ID="imExpAxesProp" runat="server" /> <asp:Literal ID="ltExpAxesProp" runat="server" /></div>
<asp:Panel ID="pnExpAxesProp" runat="server">
  <asp:UpdatePanel ID="upAxesProperties" runat="server"><ContentTemplate>
    <fieldset><legend id="lgXAxisCommonProps" runat="server"></legend>
      <asp:CheckBox ID="cbShowXAxisLabels" runat="server" /><br />
      <asp:CheckBox ID="cbXAxisAutoscale" runat="server" AutoPostBack="true" />
      <asp:Panel ID="pnXAxisBounds" runat="server">
        <asp:Literal ID="ltXAxisMin" runat="server" /> <asp:TextBox ID="tbXAxisMin" runat="server" Columns="6" /><asp:Label ID="lbXAxisMinValueError" runat="server" Text="*" ForeColor="Red" Visible="false" />
        <asp:Literal ID="ltXAxisMax" runat="server" /> <asp:TextBox ID="tbXAxisMax" runat="server" Columns="6" /><asp:Label ID="lbXAxisMaxValueError" runat="server" Text="*" ForeColor="Red" Visible="false" />
      </asp:Panel>
      <asp:Literal ID="ltXAxisLabel" runat="server" /> <asp:TextBox ID="tbXAxisLabel" runat="server" />
      <vch:ColorPicker ID="cpXAxisColor" runat="server" />
    </fieldset>
    <fieldset><legend id="lgYAxisCommonProps" runat="server"></legend>
      <asp:CheckBox ID="cbShowYAxisLabels" runat="server" /><br />
      <asp:CheckBox ID="cbYAxisAutoscale" runat="server" AutoPostBack="true" />
      <asp:Panel ID="pnYAxisBounds" runat="server">
        <asp:Literal ID="ltYAxisMin" runat="server" /> <asp:TextBox ID="tbYAxisMin" runat="server" Columns="6" /><asp:Label ID="lbYAxisMinValueError" runat="server" Text="*" ForeColor="Red" Visible="false" />
        <asp:Literal ID="ltYAxisMax" runat="server" /> <asp:TextBox ID="tbYAxisMax" runat="server" Columns="6" /><asp:Label ID="lbYAxisMaxValueError" runat="server" Text="*" ForeColor="Red" Visible="false" />
      </asp:Panel>
      <asp:Literal ID="ltYAxisLabel" runat="server" /> <asp:TextBox ID="tbYAxisLabel" runat="server" />
      <vch:ColorPicker ID="cpYAxisColor" runat="server" />
    </fieldset>
  </ContentTemplate></asp:UpdatePanel>
</asp:Panel>

<div id="divExpFontProp" runat="server"><asp:Image ID="imExpFontProp" runat="server" /> <asp:Literal ID="ltExpFontProp" runat="server" /></div>
<asp:Panel ID="pnExpFontProp" runat="server">
  <asp:UpdatePanel ID="upExpFontProp" runat="server"><ContentTemplate>
    <vch:FontSettingsControl ID="fscTitle" runat="server" />
    <vch:FontSettingsControl ID="fscLegend" runat="server" />
    <vch:FontSettingsControl ID="fscXAxis" runat="server" />
    <vch:FontSettingsControl ID="fscYAxis" runat="server" />
    <vch:FontSettingsControl ID="fscTooltip" runat="server" />
  </ContentTemplate></asp:UpdatePanel>
</asp:Panel>

<div id="divExpAdvChProp" runat="server"><asp:Image ID="imExpAdvChProp" runat="server" /> <asp:Literal ID="ltExpAdvChProp" runat="server" /></div>
<asp:Panel ID="pnAdvChOptions" runat="server"><vch:TextEditorControl ID="tecHCCS" runat="server" /></asp:Panel>

<asp:UpdatePanel ID="upSources" runat="server"><ContentTemplate>
  <fieldset><legend id="lgDataSourcesList" runat="server"></legend>
    <asp:DataGrid ID="dgSources" runat="server" AutoGenerateColumns="false" ShowHeader="false">
      <Columns>
        <asp:TemplateColumn><ItemTemplate><%# GetDSTitle((bool)Eval("AllowShow"), (string)Eval("Name"), (string)Eval("Type")) %></ItemTemplate></asp:TemplateColumn>
        <asp:TemplateColumn><ItemTemplate>
          <asp:LinkButton ID="lbUp" runat="server" CommandName="Up" CommandArgument='<%# Eval("Weight") %>' CausesValidation="false" />
          <asp:LinkButton ID="lbDown" runat="server" CommandName="Down" CommandArgument='<%# Eval("Weight") %>' CausesValidation="false" />
          <asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" CommandArgument='<%# Eval("Weight") %>' CausesValidation="false" />
          <asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" CommandArgument='<%# Eval("Weight") %>' CausesValidation="false" />
        </ItemTemplate></asp:TemplateColumn>
      </Columns>
    </asp:DataGrid>
    <asp:LinkButton ID="lbCreateNewDS" runat="server" CausesValidation="false" />
  </fieldset>
</ContentTemplate></asp:UpdatePanel>

<asp:UpdatePanel ID="upConfig" runat="server"><ContentTemplate>
  <asp:Panel ID="pnDataSourceConfig" runat="server" Visible="false">
    <asp:Literal ID="ltDataSourceName" runat="server" /> <asp:TextBox ID="tbDataSourceName" runat="server" />
    <asp:RequiredFieldValidator ID="rfvDataSourceName" runat="server" ControlToValidate="tbDataSourceName" Text="*" /><br />
    <asp:CheckBox ID="cbShowOnChart" runat="server" /><br />
    <fieldset><legend id="lgDataSourceType" runat="server"></legend>
      <asp:RadioButtonList ID="rblDataSourceType" runat="server" AutoPostBack="true" />
    </fieldset>
    <asp:Panel ID="pnSPListDS" runat="server"><fieldset><legend id="lgSPListDS" runat="server"></legend>
      <asp:Literal ID="ltSelectWeb" runat="server" /> <asp:DropDownList ID="ddlSelectWeb" runat="server" AutoPostBack="true" /><br />
      <asp:Literal ID="ltSelectList" runat="server" /> <asp:DropDownList ID="ddlSelectList" runat="server" AutoPostBack="true" /><br />
      <asp:Literal ID="ltListDSFilterOptions" runat="server" /> <asp:RadioButtonList ID="rblListDSFilterOptions" runat="server" AutoPostBack="true" />
      <asp:Literal ID="ltListDSSelectView" runat="server" /> <asp:DropDownList ID="ddlListDSSelectView" runat="server" />
    </fieldset></asp:Panel>
    <asp:Panel ID="pnSQLDS" runat="server" Visible="false"><fieldset><legend id="lgSQLDS" runat="server"></legend>
      <asp:Literal ID="ltSQLServerName" runat="server" /> <asp:TextBox ID="tbSQLServerName" runat="server" />
      <asp:RequiredFieldValidator ID="rfvSQLServerName" runat="server" ControlToValidate="tbSQLServerName" Text="*" /><br />
      <asp:CheckBox ID="cbSQLUseTrustedConnection" runat="server" AutoPostBack="true" /><br />
      <asp:Literal ID="ltSQLUserName" runat="server" /> <asp:TextBox ID="tbSQLUserName" runat="server" />
      <asp:Literal ID="ltSQLPassword" runat="server" /> <asp:TextBox ID="tbSQLPassword" runat="server" TextMode="Password" />
      <asp:Button ID="btnBrowse" runat="server" CausesValidation="false" /> <asp:Label ID="lblError" runat="server" ForeColor="Red" /><br />
      <asp:Literal ID="ltSQLDbName" runat="server" /> <asp:DropDownList ID="ddlSQLDbName" runat="server" AutoPostBack="true" /><br />
      <asp:Literal ID="ltSQLTableName" runat="server" /> <asp:DropDownList ID="ddlSQLTableName" runat="server" AutoPostBack="true" /><br />
      <asp:Literal ID="ltSQLWhereClause" runat="server" /> <asp:TextBox ID="tbSQLWhereClause" runat="server" />
    </fieldset></asp:Panel>
    <asp:Panel ID="pnXmlDS" runat="server" Visible="false"><fieldset><legend id="lgXmlDS" runat="server"></legend>
      <asp:Literal ID="ltXmlFilePath" runat="server" /> <asp:TextBox ID="tbXmlFilePath" runat="server" />
      <asp:RequiredFieldValidator ID="rfvXmlFilePath" runat="server" ControlToValidate="tbXmlFilePath" Text="*" /><br />
      <asp:Literal ID="ltXmlNamespaces" runat="server" /> <asp:TextBox ID="tbXmlNamespaces" runat="server" /><br />
      <asp:Literal ID="ltXmlDataRecordsPath" runat="server" /> <asp:TextBox ID="tbXmlDataRecordsPath" runat="server" />
      <asp:RequiredFieldValidator ID="rfvXmlDataRecordsPath" runat="server" ControlToValidate="tbXmlDataRecordsPath" Text="*" />
    </fieldset></asp:Panel>
    <asp:Panel ID="pnExternalDS" runat="server" Visible="false" />
    <fieldset><legend id="lgXAxis" runat="server"></legend>
      <asp:Literal ID="ltSelectXAxis" runat="server" />
      <asp:Panel ID="pnXAxisDropDown" runat="server"><asp:DropDownList ID="ddlSelectXAxis" runat="server" AutoPostBack="true" />
        <asp:RequiredFieldValidator ID="rfvSelectXAxis" runat="server" ControlToValidate="ddlSelectXAxis" Text="*" /></asp:Panel>
      <asp:Panel ID="pnXAxisTextBox" runat="server" Visible="false"><asp:TextBox ID="tbSelectXAxis" runat="server" />
        <asp:RequiredFieldValidator ID="rfvSelectXAxisTB" runat="server" ControlToValidate="tbSelectXAxis" Text="*" /></asp:Panel>
      <asp:Literal ID="ltXAxisType" runat="server" /> <asp:RadioButtonList ID="rblXAxisType" runat="server" AutoPostBack="true" />
      <asp:Literal ID="ltXAxisLabelDropDown" runat="server" /> <asp:DropDownList ID="ddlXAxisLabels" runat="server" />
      <asp:Literal ID="ltXAxisLabelTextBox" runat="server" /> <asp:TextBox ID="tbXAxisLabels" runat="server" Visible="false" />
      <asp:Panel ID="pnListDSDateAggregationUnit" runat="server">
        <asp:Literal ID="ltListDSDateAggregationUnit" runat="server" /> <asp:DropDownList ID="ddlListDSDateAggregationUnit" runat="server" AutoPostBack="true" />
      </asp:Panel>
    </fieldset>
    <fieldset><legend id="lgYAxis" runat="server"></legend>
      <asp:Literal ID="ltSelectYAxis" runat="server" />
      <asp:Panel ID="pnYAxisProps" runat="server">
        <asp:Panel ID="pnYAxisDropDown" runat="server"><asp:DropDownList ID="ddlSelectYAxis" runat="server" />
          <asp:RequiredFieldValidator ID="rfvSelectYAxis" runat="server" ControlToValidate="ddlSelectYAxis" Text="*" /></asp:Panel>
        <asp:Panel ID="pnYAxisTextBox" runat="server" Visible="false"><asp:TextBox ID="tbSelectYAxis" runat="server" />
          <asp:RequiredFieldValidator ID="rfvSelectYAxisTB" runat="server" ControlToValidate="tbSelectYAxis" Text="*" /></asp:Panel>
        <asp:Literal ID="ltYGroupingOptions" runat="server" /> <asp:DropDownList ID="ddlYGroupingOptions" runat="server" />
      </asp:Panel>
    </fieldset>
    <vch:ColorPicker ID="cpChartColor" runat="server" />
    <asp:CheckBox ID="cbShowValuesOnChart" runat="server" /><br />
    <asp:Panel ID="pnMarkerType" runat="server">
      <asp:CheckBox ID="cbShowMarkers" runat="server" />
      <asp:Literal ID="ltMarkerType" runat="server" /> <asp:DropDownList ID="ddlMarkerType" runat="server" />
    </asp:Panel>
    <vch:FontSettingsControl ID="fscDataLabels" runat="server" />
    <asp:Button ID="btnSave" runat="server" /> <asp:Button ID="btnCancel" runat="server" CausesValidation="false" />
  </asp:Panel>
</ContentTemplate></asp:UpdatePanel>
