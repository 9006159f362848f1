<%@ Page Language="C#" Inherits="Prirador.SharePoint.WorkflowScheduler.WorkflowScheduler, Prirador.SharePoint.WorkflowScheduler" %>
<%-- Plainest form: the schedules' toolbar and grid, the controls the code-behind names. --%>
<html>
<head><title>Prirador SharePoint Workflow Scheduler</title>
<script type="text/javascript">
function ChangeAllCheckBoxStates(checked) { for (var i = 1; i < CheckBoxIDs.length; i++) document.getElementById(CheckBoxIDs[i]).checked = checked; }
function ChangeHeaderAsNeeded() { var all = true; for (var i = 1; i < CheckBoxIDs.length; i++) all = all && document.getElementById(CheckBoxIDs[i]).checked; document.getElementById(CheckBoxIDs[0]).checked = all; }
</script></head>
<body>
<form id="aspnetForm" runat="server">
  <p><%= GetFolderBreadcrumbsHtml() %></p>
  <asp:PlaceHolder ID="phInnerControl1" runat="server" />
  <asp:Panel ID="pnlToolbar" runat="server" />
  <asp:Panel ID="pnlSchedule" runat="server" />
  <asp:Literal ID="checkBoxIDsArray" runat="server" />
</form>
</body>
</html>
