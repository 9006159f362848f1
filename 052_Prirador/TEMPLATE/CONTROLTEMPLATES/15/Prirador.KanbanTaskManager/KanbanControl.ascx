<%@ Control Language="C#" Inherits="Prirador.KanbanTaskManager.ControlTemplates.KanbanControl, Prirador.KanbanTaskManager" %>
<div id="divCSS" runat="server"></div>
<div id="msgErrorDiv" runat="server"></div>
<asp:HiddenField ID="hfKanbanView" runat="server" />
<asp:HiddenField ID="hfWebParID" runat="server" />
<asp:HiddenField ID="hfConnection" runat="server" />
<asp:HiddenField ID="kanbanPageInfo" runat="server" />
<asp:HiddenField ID="hfKanbanGlobalSettings" runat="server" />
<asp:Panel ID="pnlApp" runat="server"></asp:Panel>
