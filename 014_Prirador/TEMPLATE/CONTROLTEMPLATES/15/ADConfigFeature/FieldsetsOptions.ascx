<%@ Control Language="C#" Inherits="Prirador.SharePoint.ADConfigFeature.FieldsetsOptions, Prirador.SharePoint.ADConfigFeature" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:ToolBar ID="fsToolbar" runat="server" />
<asp:Label ID="lbFieldsets" runat="server" /> <asp:DropDownList ID="ddlFieldsets" runat="server" AutoPostBack="true" />
<asp:DataGrid ID="dgFieldsetOptions" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:TemplateColumn><ItemTemplate><asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" Text='<%# Eval("Title") %>' /></ItemTemplate><EditItemTemplate><%# Eval("Title") %></EditItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><%# Eval("AllowView") %></ItemTemplate><EditItemTemplate><asp:CheckBox ID="cbAV" runat="server" Checked='<%# Eval("AllowView") %>' /></EditItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><%# Eval("AllowEdit") %></ItemTemplate><EditItemTemplate><asp:CheckBox ID="cbAE" runat="server" Checked='<%# Eval("AllowEdit") %>' /></EditItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><ItemTemplate><%# Eval("AllowSearch") %></ItemTemplate><EditItemTemplate><asp:CheckBox ID="cbAS" runat="server" Checked='<%# Eval("AllowSearch") %>' /></EditItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn><EditItemTemplate><asp:ImageButton ID="imbSave" runat="server" CommandName="Save" CommandArgument='<%# Eval("ID") %>' AlternateText="Save" /> <asp:ImageButton ID="imbCancel" runat="server" CommandName="Cancel" AlternateText="Cancel" /></EditItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
