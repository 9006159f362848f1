<%@ Control Language="C#" Inherits="Prirador.SharePoint.BulkCheckIn.AdvancedFilter.FastSearchControl, Prirador.SharePoint.BulkCheckIn" %>
<%-- Plainest form: FastSearchScript.js asks the service for the text typed, lists the hits with boxes and copies the ticked ones into hfSelectedItems. --%>
<input type="text" id="<%= ControlId %>_query" /> <input type="button" value="Search" onclick="InitCallToFastSearchService()" />
<div id="<%= ControlId %>_results"></div>
<asp:HiddenField ID="hfSelectedItems" runat="server" />
