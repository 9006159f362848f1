<%@ Page Language="C#" Inherits="Prirador.SharePoint.WorkflowMonitor.WorkflowStarter, Prirador.SharePoint.WorkflowMonitor" %>
<%@ Register TagPrefix="wm" TagName="WorkflowStarterControl" Src="~/_controltemplates/15/Prirador.WorkflowMonitor/WorkflowStarterControl.ascx" %>
<%-- Plainest form: the page's place holder with its control. --%>
<html>
<head><title>Workflow Monitor</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:ScriptManager ID="ScriptManager" runat="server" />
  <h2><asp:Label ID="lbPageTitle" runat="server" /></h2><p><asp:Label ID="lbPageSubTitle" runat="server" /></p>
  <asp:PlaceHolder ID="phInnerControl" runat="server"><wm:WorkflowStarterControl ID="innerControl" runat="server" /></asp:PlaceHolder>
</form>
</body>
</html>
