<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileDeleter.AdvancedFilter.FastSearchControl, Prirador.SharePoint.FileDeleter" %>
<%-- Plainest form: FastSearchScript.js asks the service for the text typed, lists the hits with boxes and copies the ticked ones into hfSelectedItems. --%>
<input type="text" id="priradorFastSearchQuery" /> <input type="button" value="Search" onclick="InitCallToFastSearchService()" />
<div id="priradorFastSearchResults"></div>
<asp:HiddenField ID="hfSelectedItems" runat="server" />
