<%@ Control Language="C#" Inherits="Prirador.SharePoint.Calendar.Templates.CalendarSettingsToolPartTemplate, Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="cal" Namespace="Prirador.SharePoint.Calendar.Templates" Assembly="Prirador.SharePoint.Calendar" %>
<%-- Plainest form: the controls the code-behind uses. --%>
<asp:DropDownList ID="ViewType" runat="server"></asp:DropDownList>
<asp:DropDownList ID="DrillDown" runat="server"></asp:DropDownList>
<asp:DropDownList ID="ddLocalization" runat="server"></asp:DropDownList>
<asp:DataGrid ID="ViewsList" runat="server"><Columns><asp:TemplateColumn><ItemTemplate><asp:CheckBox ID="cbShow" runat="server" /></ItemTemplate></asp:TemplateColumn><asp:TemplateColumn><ItemTemplate><%# Eval("Title") %></ItemTemplate><EditItemTemplate><asp:TextBox ID="txtTitle" runat="server" Text='<%# Eval("TitleValue") %>' /></EditItemTemplate></asp:TemplateColumn><asp:TemplateColumn><ItemTemplate><asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" /><asp:LinkButton ID="lbDown" runat="server" CommandName="Down" /><asp:LinkButton ID="lbUp" runat="server" CommandName="Up" /></ItemTemplate><EditItemTemplate><asp:LinkButton ID="lbSave" runat="server" CommandName="Update" /><asp:LinkButton ID="lbCancel" runat="server" CommandName="Cancel" /></EditItemTemplate></asp:TemplateColumn></Columns></asp:DataGrid>
<asp:Literal ID="ltrDefaultView" runat="server"></asp:Literal>
<asp:Literal ID="ltrWarning" runat="server"></asp:Literal>
<asp:Literal ID="ltrDrillDown" runat="server"></asp:Literal>
<asp:Literal ID="ltrViewOrder" runat="server"></asp:Literal>
<asp:Literal ID="ltrSelectLocalization" runat="server"></asp:Literal>
<asp:Literal ID="ltLegendItemWidth" runat="server"></asp:Literal>
<asp:TextBox ID="tbLegendItemWidth" runat="server"></asp:TextBox>
<asp:CheckBox ID="cbShowLegend" runat="server"></asp:CheckBox>
<asp:TextBox ID="tbETF" runat="server"></asp:TextBox>
<asp:Literal ID="ltrETF" runat="server"></asp:Literal>
<asp:TextBox ID="tbEDF" runat="server"></asp:TextBox>
<asp:Literal ID="ltrEDF" runat="server"></asp:Literal>
<asp:Literal ID="ltTooltopWidth" runat="server"></asp:Literal>
<asp:TextBox ID="tbTooltipWidth" runat="server"></asp:TextBox>
<asp:Literal ID="ltrSelectTheme" runat="server"></asp:Literal>
<asp:DropDownList ID="ddWpTheme" runat="server"></asp:DropDownList>
<asp:CheckBox ID="cbSaveLastTab" runat="server"></asp:CheckBox>
<asp:CheckBox ID="cbShowUserDataSourceFilter" runat="server"></asp:CheckBox>
<asp:Literal ID="ltSelectAllowedUsers" runat="server"></asp:Literal>
<asp:RadioButtonList ID="rblAllowedUsers" runat="server"><asp:ListItem Value="0" Selected="True" /><asp:ListItem Value="1" /></asp:RadioButtonList>
<asp:CheckBoxList ID="cblAllowedGroups" runat="server"></asp:CheckBoxList>
<SharePoint:PeopleEditor ID="peAllowedUsers" runat="server" />
<asp:Literal ID="ltAllowedGroups" runat="server"></asp:Literal>
<asp:Literal ID="ltAllowedUsers" runat="server"></asp:Literal>
