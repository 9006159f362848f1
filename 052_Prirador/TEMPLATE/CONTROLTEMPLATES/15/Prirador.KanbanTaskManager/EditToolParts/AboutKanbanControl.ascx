<%@ Control Language="C#" Inherits="Prirador.KanbanTaskManager.ControlTemplates.AboutKanbanControl, Prirador.KanbanTaskManager" %>
<asp:Label ID="lblProductName" runat="server" /><br />
<asp:Label ID="lblProductVersionTitle" runat="server" /> <asp:Label ID="lblVersion" runat="server" />
