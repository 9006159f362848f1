<%@ Control Language="C#" Inherits="Prirador.KanbanTaskManager.ControlTemplates.KanbanEditorPartControl, Prirador.KanbanTaskManager" %>
<%@ Register TagPrefix="kanban" TagName="ColumnCustomizer" Src="~/_controltemplates/15/Prirador.KanbanTaskManager/ColumnCustomizer.ascx" %>
<asp:Label ID="lblList" runat="server" Text="List" /> <asp:DropDownList ID="ddlLists" runat="server" AutoPostBack="true" /><br />
<asp:Label ID="lblView" runat="server" Text="View" /> <asp:DropDownList ID="ddlViews" runat="server" /><br />
<asp:CheckBox ID="cbIncludeFolders" runat="server" Text="Include folders" /><br />
<asp:Label ID="Label1" runat="server" Text="Column field" /> <asp:DropDownList ID="ddlFields" runat="server" AutoPostBack="true" /> <asp:Label ID="lblNoField" runat="server" Text="The list has no choice field" /><br />
<asp:Label ID="Label2" runat="server" Text="Columns" /> <kanban:ColumnCustomizer ID="ccFields" runat="server" /><br />
<asp:Label ID="Label3" runat="server" Text="Title field" /> <asp:DropDownList ID="ddlTitle" runat="server" /><br />
<asp:Label ID="Label4" runat="server" Text="User field" /> <asp:DropDownList ID="ddlUsers" runat="server" /><br />
<asp:Label ID="Label5" runat="server" Text="Short description" /> <asp:DropDownList ID="ddlShortDescription" runat="server" /><br />
<asp:CheckBox ID="cbAllowChangeView" runat="server" Text="Allow to change the view" /><br />
<asp:CheckBox ID="cbAllowCreateNewItem" runat="server" Text="Allow to create items" />
