<%@ Control Language="C#" Inherits="Prirador.SharePoint.WorkflowMonitor.WorkflowStarterControl, Prirador.SharePoint.WorkflowMonitor" %>
<%-- Plainest form: list, workflow, what to run it on (all items, a view, one item, a CAML query), its data; the started workflows. --%>
<asp:PlaceHolder ID="phLicense" runat="server" />
<asp:PlaceHolder ID="phSettings" runat="server">
  <p>List <asp:DropDownList ID="ddlLists" AutoPostBack="true" runat="server" /> Workflow <asp:DropDownList ID="ddlWorkflows" AutoPostBack="true" runat="server" /></p>
  <asp:Panel ID="pnlStartOption" runat="server">
    <asp:RadioButton ID="rbtnAll" GroupName="Start" Text="All items" runat="server" /><br />
    <asp:RadioButton ID="rbtnListView" GroupName="Start" Text="Items of a view" runat="server" /> <asp:DropDownList ID="ddlListView" runat="server" /><br />
    <asp:RadioButton ID="rbtnItem" GroupName="Start" Text="One item" runat="server" /> <asp:DropDownList ID="ddlItems" runat="server" /><br />
    <asp:RadioButton ID="rbtnCAML" GroupName="Start" Text="CAML query" runat="server" /> <asp:TextBox ID="tbxCAML" TextMode="MultiLine" runat="server" />
    <asp:CustomValidator ID="cvCAML" runat="server" />
  </asp:Panel>
  <asp:PlaceHolder ID="phOptional" runat="server"><p>Data <asp:TextBox ID="tbxOptional" TextMode="MultiLine" runat="server" /></p></asp:PlaceHolder>
  <asp:Button ID="btnOK" Text="Start" runat="server" /> <asp:Button ID="btnCancel" Text="Cancel" CausesValidation="false" runat="server" />
</asp:PlaceHolder>
<asp:PlaceHolder ID="phResult" runat="server"><asp:GridView ID="gvWorkflows" runat="server" /></asp:PlaceHolder>
