<%@ Page Language="C#" Inherits="Prirador.SharePoint.AllTagsPage, Prirador.SharePoint.TaggingFeature" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: the master page's two placeholders as panels, the letters, the chosen letter, the tags grid, Cancel. --%>
<html><head runat="server"><title>All tags</title></head>
<body><form id="aspnetForm" runat="server">
<asp:Panel ID="PlaceHolderTitleBreadcrumb" runat="server"><span id="spanContainer" runat="server"></span></asp:Panel>
<asp:Panel ID="PlaceHolderMain" runat="server">
  <asp:Panel ID="lettersPanel" runat="server"><span id="alltags" runat="server">All</span> <span id="spanA" runat="server">A</span> <span id="spanB" runat="server">B</span> <span id="spanC" runat="server">C</span> <span id="spanD" runat="server">D</span> <span id="spanE" runat="server">E</span> <span id="spanF" runat="server">F</span> <span id="spanG" runat="server">G</span> <span id="spanH" runat="server">H</span> <span id="spanI" runat="server">I</span> <span id="spanJ" runat="server">J</span> <span id="spanK" runat="server">K</span> <span id="spanL" runat="server">L</span> <span id="spanM" runat="server">M</span> <span id="spanN" runat="server">N</span> <span id="spanO" runat="server">O</span> <span id="spanP" runat="server">P</span> <span id="spanQ" runat="server">Q</span> <span id="spanR" runat="server">R</span> <span id="spanS" runat="server">S</span> <span id="spanT" runat="server">T</span> <span id="spanU" runat="server">U</span> <span id="spanV" runat="server">V</span> <span id="spanW" runat="server">W</span> <span id="spanX" runat="server">X</span> <span id="spanY" runat="server">Y</span> <span id="spanZ" runat="server">Z</span> </asp:Panel>
  <asp:HiddenField ID="hfLetter" runat="server" />
  <SharePoint:SPGridView ID="tagsLists" runat="server" />
  <asp:Button ID="btnCancel" runat="server" />
</asp:Panel>
</form></body></html>
