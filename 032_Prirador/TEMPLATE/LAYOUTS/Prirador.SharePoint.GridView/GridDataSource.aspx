<%@ Page Language="C#" AutoEventWireup="true" Inherits="Prirador.SharePoint.GridView.GridDataSource, Prirador.SharePoint.GridView" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: the grid the page renders its rows from (as JSON, ?menuid=), hidden. --%>
<form id="aspnetForm" runat="server"><div id="divTemplateContainer" runat="server"></div><SharePoint:SPGridView ID="ctrlGridView" runat="server" AutoGenerateColumns="false" /></form>
