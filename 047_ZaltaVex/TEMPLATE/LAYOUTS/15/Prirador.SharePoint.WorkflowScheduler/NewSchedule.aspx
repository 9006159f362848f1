<%@ Page Language="C#" Inherits="Prirador.SharePoint.WorkflowScheduler.NewSchedule, Prirador.SharePoint.WorkflowScheduler" %>
<%@ Register TagPrefix="ws" TagName="NewScheduleControl" Src="~/_controltemplates/15/Prirador.SharePoint.WorkflowScheduler/NewScheduleControl.ascx" %>
<%-- Plainest form: the schedule form (a new one, or ?Id=n to edit). --%>
<html>
<head><title>Workflow schedule</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:ScriptManager ID="ScriptManager" runat="server" />
  <p><%= GetFolderBreadcrumbsHtml() %></p>
  <asp:PlaceHolder ID="phInnerControl1" runat="server" />
  <ws:NewScheduleControl ID="NewScheduleControl1" runat="server" />
</form>
</body>
</html>
