<%@ Control Language="C#" Inherits="Prirador.SharePoint.FormExtender.VFESettingsControl, Prirador.SharePoint.FormExtender" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
<asp:Label ID="lbMessage" runat="server" /><br />
<asp:LinkButton ID="lbNewFieldSettings" runat="server" Text="New field settings" CausesValidation="false" /><br />
<asp:LinkButton ID="lbChangeFEStatus" runat="server" Text="ChangeFEStatus" CausesValidation="false" /><br />
<div id="divWrapper" runat="server"></div><br />
<div id="divExtenderStatusLink" runat="server"></div><br />
<div id="divFieldsAlign" runat="server"></div><br />
<asp:TextBox ID="tbTBColor" runat="server" /><br />
<asp:TextBox ID="tbLBColor" runat="server" /><br />
<asp:Button ID="btnSaveFieldsAlign" runat="server" Text="Save fields alignment" CausesValidation="false" /><br />
<asp:CheckBox ID="cbPlaceFieldTitleOverFieldValue" runat="server" /><br />
<div id="divSecurity" runat="server"></div><br />
<asp:CheckBoxList ID="cblAllowedGroups" runat="server" /><br />
<SharePoint:PeopleEditor ID="peAllowedUsers" runat="server" MultiSelect="true" /><br />
<asp:Button ID="btnSaveAllowedUsers" runat="server" Text="Save allowed users" CausesValidation="false" /><br />
<asp:DataGrid ID="dgFieldsSettings" runat="server" AutoGenerateColumns="false">
  <Columns>
    <asp:BoundColumn DataField="Title" HeaderText="Field" />
    <asp:TemplateColumn><ItemTemplate><asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" CommandArgument='<%# Eval("ID") %>' Text="Edit" CausesValidation="false" /> <asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" CommandArgument='<%# Eval("ID") %>' Text="Delete" CausesValidation="false" /></ItemTemplate></asp:TemplateColumn>
  </Columns>
</asp:DataGrid>
