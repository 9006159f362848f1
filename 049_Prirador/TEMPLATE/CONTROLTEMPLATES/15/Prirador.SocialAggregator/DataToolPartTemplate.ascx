<%@ Control Language="C#" Inherits="Prirador.SocialAggregator.ControlTemplates.DataToolPartTemplate, Prirador.SocialAggregator" %>
<%@ Register TagPrefix="sa" Namespace="Prirador.SocialAggregator.Configuration.Controls" Assembly="Prirador.SocialAggregator" %>
<sa:TextEditorControl ID="DataSourceXslEditor" runat="server" />
<asp:Literal ID="ltrDataToolMessage" runat="server" />
<asp:UpdatePanel ID="SourcesPanel" runat="server"><ContentTemplate></ContentTemplate></asp:UpdatePanel>
<div id="SourcesListLegend" runat="server"></div>
<asp:DataGrid ID="SourcesList" runat="server" AutoGenerateColumns="false" DataKeyField="ID">
<Columns>
<asp:BoundColumn DataField="Weight" /><asp:BoundColumn DataField="Name" />
<asp:TemplateColumn><ItemTemplate>
<asp:LinkButton ID="SourceListEditLinkButton" runat="server" CommandName="Edit" Text="Edit" />
<asp:LinkButton ID="SourceListDeleteLinkButton" runat="server" CommandName="Delete" Text="Delete" />
<asp:LinkButton ID="SourceListUpLinkButton" runat="server" CommandName="Up" CommandArgument='<%# Eval("Weight") %>' Text="Up" />
<asp:LinkButton ID="SourceListDownLinkButton" runat="server" CommandName="Down" CommandArgument='<%# Eval("Weight") %>' Text="Down" />
</ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<asp:LinkButton ID="CreateNewDataSourceButton" runat="server" />
<asp:HiddenField ID="DataSourceEditorCssHiddenField" runat="server" />
<asp:HiddenField ID="DataSourceEditorXslHiddenField" runat="server" />
<asp:UpdatePanel ID="ConfigPanel" runat="server"><ContentTemplate></ContentTemplate></asp:UpdatePanel>
<asp:Panel ID="DataSourceGeneralSettings" runat="server" />
<div id="DataSourceGeneralSettingsLegend" runat="server"></div>
<asp:Literal ID="DataSourceGeneralSettingsMessage" runat="server" />
<asp:Literal ID="DataSourceNameHeader" runat="server" />
<asp:TextBox ID="DataSourceName" runat="server" />
<asp:RequiredFieldValidator ID="DataSourceNameValidator" runat="server" ControlToValidate="DataSourceName" />
<asp:CheckBox ID="DataSourceShow" runat="server" />
<asp:Literal ID="MaxItemsLabel" runat="server" />
<asp:TextBox ID="MaxItemsTextBox" runat="server" />
<asp:RequiredFieldValidator ID="TwitterRequiredValidator" runat="server" ControlToValidate="DataSourceName" />
<asp:RangeValidator ID="RangeValidator1" runat="server" ControlToValidate="MaxItemsTextBox" Type="Integer" MinimumValue="1" MaximumValue="1000" />
<asp:Literal ID="XslEditorLabel" runat="server" />
<asp:Literal ID="DataSourceXslEditorHelp" runat="server" />
<asp:Panel ID="DataSourceTypePanel" runat="server" />
<asp:RadioButtonList ID="DataSourceTypeRadioButton" runat="server" AutoPostBack="true" />
<asp:Panel ID="RSSDataSourcePanel" runat="server" />
<asp:Literal ID="RSSUrlLabel" runat="server" />
<asp:TextBox ID="RSSUrlTextBox" runat="server" />
<asp:Label ID="lblDisplayMode" runat="server" />
<asp:DropDownList ID="ddlRSSDisplayMode" runat="server" />
<asp:Label ID="lblMsgLengthMax" runat="server" />
<asp:TextBox ID="tbxMessageLengthMax1" runat="server" />
<asp:Label ID="lblAuth" runat="server" />
<asp:RadioButton ID="rbtnCredentialsNone" runat="server" />
<asp:RadioButton ID="rbtnCredentialsDefault" runat="server" />
<asp:RadioButton ID="rbtnCredentialsElevated" runat="server" />
<asp:RadioButton ID="rbtnCredentialsCustom" runat="server" />
<asp:Panel ID="pnlBasicAuth" runat="server" />
<asp:Label ID="lblUserName" runat="server" />
<asp:TextBox ID="tbxUserName" runat="server" />
<asp:Label ID="lblUserPass" runat="server" />
<asp:TextBox ID="tbxUserPass" runat="server" />
<asp:Label ID="lblUserDomain" runat="server" />
<asp:TextBox ID="tbxUserDomain" runat="server" />
<asp:Panel ID="TwitterDataSourcePanel" runat="server" />
<asp:Literal ID="Literal1" runat="server" />
<asp:TextBox ID="TwitterScreenNameTextBox" runat="server" />
<asp:Panel ID="TwitterUserPanel" runat="server" />
<asp:Literal ID="Literal2" runat="server" />
<asp:LinkButton ID="TwitterRequestPinLinkButton" runat="server" />
<asp:HiddenField ID="TwitterAuthToken" runat="server" />
<asp:TextBox ID="TwitterPinTextBox" runat="server" />
<asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="DataSourceName" />
<asp:CheckBox ID="AllowPostingCheckbox" runat="server" />
<asp:CheckBox ID="AllowDeletingCheckbox" runat="server" />
<asp:Button ID="SaveButton" runat="server" />
<asp:Button ID="CloseButton" runat="server" />
