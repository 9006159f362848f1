<%@ Control Language="C#" Inherits="Prirador.KanbanTaskManager.ControlTemplates.ScriptEditorPartControl, Prirador.KanbanTaskManager" %>
<asp:CheckBox ID="cbAddJquery" runat="server" Text="jQuery" /><br />
<asp:CheckBox ID="cbAddJqueryUI" runat="server" Text="jQuery UI" /><br />
<asp:CheckBox ID="cbJqueryMigrate" runat="server" Text="jQuery Migrate" /><br />
<asp:CheckBox ID="cbAddAngular" runat="server" Text="AngularJS" />
