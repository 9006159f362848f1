<%@ Control Language="C#" Inherits="Prirador.ResourceManager.ControlTemplates.ResourceManagerControl, Prirador.ResourceManager" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:CssRegistration ID="RUVendorCss" Name="/_layouts/15/Prirador.ResourceManager/vendor.css" runat="server" />
<SharePoint:CssRegistration ID="RUAppCss" Name="/_layouts/15/Prirador.ResourceManager/styles.css" runat="server" />
<div class="resource-manager-app" data-route="<%= Route %>" data-api="/_layouts/15/Prirador.ResourceManager/licenses.ashx"></div>
<SharePoint:ScriptLink ID="RUruntimeJs" Name="Prirador.ResourceManager/runtime.js" runat="server" />
<SharePoint:ScriptLink ID="RUpolyfillsJs" Name="Prirador.ResourceManager/polyfills.js" runat="server" />
<SharePoint:ScriptLink ID="RUvendorJs" Name="Prirador.ResourceManager/vendor.js" runat="server" />
<SharePoint:ScriptLink ID="RUMainJs" Name="Prirador.ResourceManager/main.js" runat="server" />
<SharePoint:ScriptLink ID="RUresizeJs" Name="Prirador.ResourceManager/resize.js" runat="server" />
