<%@ Control Language="C#" Inherits="Prirador.SharePoint.ADConfigFeature.FieldsetFields, Prirador.SharePoint.ADConfigFeature" %>
<asp:DataGrid ID="dgFieldsetFields" runat="server" AutoGenerateColumns="false" DataKeyField="ID">
<Columns>
<asp:BoundColumn DataField="Title" /><asp:BoundColumn DataField="PropertyName" /><asp:BoundColumn DataField="TabName" /><asp:BoundColumn DataField="SortOrder" />
<asp:TemplateColumn><ItemTemplate>
<asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" CommandArgument='<%# Eval("ID") %>' Text="Edit" />
<asp:ImageButton ID="imbDelete" runat="server" CommandName="Delete" CommandArgument='<%# Eval("ID") %>' AlternateText="Delete" />
</ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<asp:HyperLink ID="hlAddFieldset" runat="server" />
<asp:DataGrid ID="dgFieldSets" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:BoundColumn DataField="FieldSetUid" />
<asp:TemplateColumn><ItemTemplate>
<asp:ImageButton ID="imbDelete" runat="server" CommandName="Delete" CommandArgument='<%# Eval("FieldSetUid") %>' AlternateText="Delete" />
</ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<span id="spanLink" runat="server"></span>
<span id="spanInput" runat="server"><asp:TextBox ID="tbNewFieldset" runat="server" /> <asp:ImageButton ID="imbNewFieldset" runat="server" AlternateText="Add" /> <asp:ImageButton ID="imbCancel" runat="server" AlternateText="Cancel" /></span>
<asp:DataGrid ID="dgFieldFormats" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:TemplateColumn HeaderText="Format"><ItemTemplate><%# Eval("Title") %></ItemTemplate><EditItemTemplate><asp:TextBox ID="tbffName" runat="server" Text='<%# Eval("Title") %>' /></EditItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Comment"><ItemTemplate><%# Eval("FieldFormatComment") %></ItemTemplate><EditItemTemplate><asp:TextBox ID="tbffComment" runat="server" Text='<%# Eval("FieldFormatComment") %>' /></EditItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Pattern"><ItemTemplate><%# Eval("FieldFormatRegEx") %></ItemTemplate><EditItemTemplate><asp:TextBox ID="tbffRegEx" runat="server" Text='<%# Eval("FieldFormatRegEx") %>' /></EditItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn>
<ItemTemplate><asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" Text="Edit" /> <asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" CommandArgument='<%# Eval("ID") %>' Text="Delete" /></ItemTemplate>
<EditItemTemplate><asp:LinkButton ID="lbSave" runat="server" CommandName="Save" CommandArgument='<%# Eval("ID") %>' Text="Save" /> <asp:LinkButton ID="lbCancel" runat="server" CommandName="Cancel" Text="Cancel" /></EditItemTemplate>
</asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<asp:LinkButton ID="lbNewFieldFormat" runat="server" Text="New field format" />
