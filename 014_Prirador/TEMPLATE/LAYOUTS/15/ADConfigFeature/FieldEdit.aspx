<%@ Page Language="C#" Inherits="Prirador.SharePoint.ADConfigFeature.FieldEdit, Prirador.SharePoint.ADConfigFeature" %>
<html>
<body>
<form id="form1" runat="server">
<asp:ScriptManager ID="sm" runat="server" />
<asp:HyperLink ID="hlHome" runat="server" /> &gt; <asp:HyperLink ID="hlSiteSettings" runat="server" Text="Site Settings" /> &gt; <asp:HyperLink ID="hlSettingsPage" runat="server" Text="Settings" /> &gt; <asp:HyperLink ID="hlFields" runat="server" Text="Fields" />
<h2><asp:Label ID="lbHeader" runat="server" /></h2>
<asp:Label ID="lbActionName" runat="server" />
<asp:UpdatePanel ID="upSettings" runat="server"><ContentTemplate>
<div>Display name <asp:TextBox ID="tbDisplayName" runat="server" /></div>
<div>AD property <asp:TextBox ID="tbPropertyName" runat="server" /></div>
<div>Sort order <asp:TextBox ID="tbSortOrder" runat="server" /> <asp:RangeValidator ID="rvSortOrder" runat="server" ControlToValidate="tbSortOrder" Type="Integer" ErrorMessage="*" /></div>
<div>Tab <asp:DropDownList ID="ddlTabName" runat="server" /></div>
<div>Type <asp:DropDownList ID="ddlFieldType" runat="server" AutoPostBack="true" /></div>
<div><asp:CheckBox ID="cbAllowEmptyValues" runat="server" AutoPostBack="true" Text="Allow empty values" /></div>
<div><asp:CheckBox ID="cbCaching" runat="server" AutoPostBack="true" Text="Caching" /></div>
<div><asp:CheckBox ID="cbAllowMultipleValues" runat="server" AutoPostBack="true" Text="Allow multiple values" /></div>
<div><asp:CheckBox ID="cbIsLookup" runat="server" AutoPostBack="true" Text="Lookup" /></div>
<div><asp:ListBox ID="lbxLookupValues" runat="server" /> <asp:ImageButton ID="imbDeleteLookupValue" runat="server" AlternateText="Delete" />
<asp:TextBox ID="tbNewLookupValue" runat="server" /> <asp:ImageButton ID="imbNewLookupValue" runat="server" AlternateText="Add" /></div>
<asp:Panel ID="pnTextField" runat="server">Format <asp:DropDownList ID="ddlFieldFormats" runat="server" />
Max length <asp:TextBox ID="tbMaxValueLength" runat="server" /> <asp:Label ID="lbMaxVLMessage" runat="server" /></asp:Panel>
<asp:Panel ID="pnIntegerField" runat="server">Min <asp:TextBox ID="tbMinValue" runat="server" /> Max <asp:TextBox ID="tbMaxValue" runat="server" /></asp:Panel>
<asp:Panel ID="pnPersonField" runat="server">Persons <asp:TextBox ID="tbPersons" runat="server" /></asp:Panel>
<asp:Panel ID="pnDateTimeField" runat="server"><asp:CheckBox ID="cbDateOnly" runat="server" Text="Date only" /></asp:Panel>
</ContentTemplate></asp:UpdatePanel>
<asp:Button ID="btnSave" runat="server" /> <asp:Button ID="btnCancel" runat="server" CausesValidation="false" />
</form>
</body>
</html>
