<%@ Control Language="C#" Inherits="Prirador.SharePoint.FormExtender.VFEValidatorsControl, Prirador.SharePoint.FormExtender" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
<asp:LinkButton ID="lbNewValidator" runat="server" Text="New validator" CausesValidation="false" /><br />
<asp:LinkButton ID="lbAddValidatedField" runat="server" Text="Add a validated field" CausesValidation="false" /><br />
<asp:DataGrid ID="dgValidators" runat="server" AutoGenerateColumns="false">
  <Columns>
    <asp:TemplateColumn HeaderText="Validator">
      <ItemTemplate><asp:Label ID="lbffName" runat="server" Text='<%# Eval("Title") %>' /></ItemTemplate>
      <EditItemTemplate><asp:TextBox ID="tbffName" runat="server" Text='<%# Eval("Title") %>' /></EditItemTemplate>
    </asp:TemplateColumn>
    <asp:TemplateColumn HeaderText="Regular expression">
      <ItemTemplate><%# Eval("VValidatorRegex") %></ItemTemplate>
      <EditItemTemplate><asp:TextBox ID="tbffRegEx" runat="server" Text='<%# Eval("VValidatorRegex") %>' /></EditItemTemplate>
    </asp:TemplateColumn>
    <asp:TemplateColumn HeaderText="Message">
      <ItemTemplate><%# Eval("VValidatorMessage") %></ItemTemplate>
      <EditItemTemplate><asp:TextBox ID="tbffComment" runat="server" Text='<%# Eval("VValidatorMessage") %>' /></EditItemTemplate>
    </asp:TemplateColumn>
    <asp:TemplateColumn>
      <ItemTemplate><asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" CommandArgument='<%# Eval("ID") %>' Text="Edit" CausesValidation="false" /> <asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" CommandArgument='<%# Eval("ID") %>' Text="Delete" CausesValidation="false" /></ItemTemplate>
      <EditItemTemplate><asp:LinkButton ID="lbSave" runat="server" CommandName="Save" CommandArgument='<%# Eval("ID") %>' Text="Save" CausesValidation="false" /> <asp:LinkButton ID="lbCancel" runat="server" CommandName="Cancel" CommandArgument='<%# Eval("ID") %>' Text="Cancel" CausesValidation="false" /></EditItemTemplate>
    </asp:TemplateColumn>
  </Columns>
</asp:DataGrid>
<asp:DataGrid ID="dgValidatedFields" runat="server" AutoGenerateColumns="false">
  <Columns>
    <asp:TemplateColumn HeaderText="Field">
      <ItemTemplate><%# Eval("Title") %></ItemTemplate>
      <EditItemTemplate><asp:Label ID="lbField" runat="server" /><asp:DropDownList ID="ddlAvailableFields" runat="server" /></EditItemTemplate>
    </asp:TemplateColumn>
    <asp:TemplateColumn HeaderText="Validator">
      <ItemTemplate><%# Eval("VName") %></ItemTemplate>
      <EditItemTemplate><asp:DropDownList ID="ddlValidators" runat="server" /></EditItemTemplate>
    </asp:TemplateColumn>
    <asp:TemplateColumn>
      <ItemTemplate><asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" CommandArgument='<%# Eval("ID") %>' Text="Edit" CausesValidation="false" /> <asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" CommandArgument='<%# Eval("ID") %>' Text="Delete" CausesValidation="false" /></ItemTemplate>
      <EditItemTemplate><asp:LinkButton ID="lbSave" runat="server" CommandName="Save" CommandArgument='<%# Eval("ID") %>' Text="Save" CausesValidation="false" /> <asp:LinkButton ID="lbCancel" runat="server" CommandName="Cancel" CommandArgument='<%# Eval("ID") %>' Text="Cancel" CausesValidation="false" /></EditItemTemplate>
    </asp:TemplateColumn>
  </Columns>
</asp:DataGrid>
