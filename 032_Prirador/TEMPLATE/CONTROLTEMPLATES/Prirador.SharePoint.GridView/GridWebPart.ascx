<%@ Control Language="C#" Inherits="Prirador.SharePoint.GridView.GridWebPartUserControl, Prirador.SharePoint.GridView" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: the grid and the holder of its item menu. --%>
<div id="divTemplateContainer" runat="server"></div>
<SharePoint:SPGridView ID="ctrlGridView" runat="server" AutoGenerateColumns="false" />
