<%@ Page Language="C#" Inherits="Prirador.SharePoint.WorkflowMonitor.WorkflowMonitorSettings, Prirador.SharePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="wm" TagName="SettingsControl" Src="~/_controltemplates/15/Prirador.WorkflowMonitor/SettingsControl.ascx" %>
<%-- Plainest form: the page's place holder with its control. --%>
<html>
<head><title>Workflow Monitor</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:ScriptManager ID="ScriptManager" runat="server" />
  
  <asp:PlaceHolder ID="phInnerControl" runat="server"><wm:SettingsControl ID="innerControl" runat="server" /></asp:PlaceHolder>
</form>
</body>
</html>
