<%@ Control Language="C#" Inherits="Prirador.SocialAggregator.ControlTemplates.SettingsToolPartTemplate, Prirador.SocialAggregator" %>
<%@ Register TagPrefix="sa" Namespace="Prirador.SocialAggregator.Configuration.Controls" Assembly="Prirador.SocialAggregator" %>
<sa:TextEditorControl ID="DataSourceXslEditor" runat="server" />
<sa:TextEditorControl ID="DataSourceCssEditor" runat="server" />
<asp:TextBox ID="MaxDisplayCount" runat="server" />
<asp:Literal ID="Literal1" runat="server" />
<asp:Literal ID="Literal2" runat="server" />
<asp:RangeValidator ID="RangeValidator1" runat="server" ControlToValidate="MaxDisplayCount" Type="Integer" MinimumValue="1" MaximumValue="1000" />
<asp:Literal ID="XslEditorLabel2" runat="server" />
<asp:Literal ID="DataSourceXslEditorHelp" runat="server" />
<asp:Literal ID="Literal12" runat="server" />
<asp:Literal ID="Literal22" runat="server" />
