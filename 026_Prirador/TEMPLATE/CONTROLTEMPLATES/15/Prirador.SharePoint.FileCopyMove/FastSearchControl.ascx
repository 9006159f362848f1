<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileCopyMove.AdvancedFilter.FastSearchControl, Prirador.SharePoint.FileCopyMove" %>
<%-- Plainest form: fastSearch.js asks FastSearchService.aspx for the text typed, lists the hits with boxes and copies the ticked ids into hfSelectedItems. --%>
<input type="text" id="priradorFastSearchQuery" /> <input type="button" value="Search" onclick="Prirador.CopyMove.FastSearch.search()" />
<div id="priradorFastSearchResults"></div>
<asp:HiddenField ID="hfSelectedItems" runat="server" />
