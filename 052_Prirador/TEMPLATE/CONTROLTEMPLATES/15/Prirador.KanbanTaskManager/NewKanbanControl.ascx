<%@ Control Language="C#" Inherits="Prirador.KanbanTaskManager.ControlTemplates.NewKanbanControl, Prirador.KanbanTaskManager" %>
<div id="divCSS" runat="server"></div>
<div id="msgErrorDiv" runat="server"></div>
<asp:HiddenField ID="hfWebParID" runat="server" />
<asp:Panel ID="pnlApp" runat="server"></asp:Panel>
