<%@ Control Language="C#" Inherits="Prirador.SharePoint.BulkEdit.BulkEditUI, Prirador.SharePoint.BulkEdit" %>
<%@ Register TagPrefix="be" TagName="Tree" Src="PriradorTreeControl.ascx" %>
<%@ Register TagPrefix="be" TagName="Fields" Src="PriradorFormFieldList.ascx" %>
<%@ Register TagPrefix="be" TagName="Caml" Src="CamlBuilderControl.ascx" %>
<%@ Register TagPrefix="be" TagName="FastSearch" Src="FastSearchControl.ascx" %>
<%-- Plainest form: the controls the code-behind names. phLicense shows the licence notice; on failure the code puts it alone in phTreeContent. --%>
<script type="text/javascript" src="/_layouts/15/Prirador.SharePoint.BulkEdit/scripts/app.js"></script>
<asp:PlaceHolder ID="phContent" runat="server">
<asp:Panel ID="RootContainer" runat="server" CssClass="vs-app">
  <asp:Literal ID="vsError" runat="server" Visible="false" />
  <asp:PlaceHolder ID="phLicense" runat="server" />
  <asp:PlaceHolder ID="phTreeContent" runat="server">
    <asp:DropDownList ID="ddlView" runat="server" AutoPostBack="true" />
    <asp:Panel ID="panelCamlBuilder" runat="server"><be:Caml ID="camlBuilderControl" runat="server" /><asp:Button ID="btnCamlQuery" runat="server" /></asp:Panel>
    <asp:Panel ID="panelFastSearch" runat="server"><be:FastSearch ID="fastSearchControl" runat="server" /></asp:Panel>
    <asp:Panel ID="panelTaxonomyControl" runat="server"><asp:Button ID="btnTaxonomy" runat="server" /></asp:Panel>
    <asp:Panel ID="panelTree" runat="server"><be:Tree ID="priradorTree" runat="server" /></asp:Panel>
    <asp:Literal ID="ltrWarningEmpty" runat="server" />
    <asp:Panel ID="pnlDest" runat="server">
      <asp:Button ID="btnOk" runat="server" /> <asp:Button ID="btnApply" runat="server" /> <asp:Button ID="btnCancel" runat="server" /><br />
      <asp:CheckBox ID="cbCheckAll1" runat="server" />
      <be:Fields ID="priradorFormFieldListView" runat="server" />
      <asp:Button ID="btnOkCln" runat="server" /> <asp:Button ID="btnApplyCln" runat="server" /> <asp:Button ID="btnCancelCln" runat="server" />
    </asp:Panel>
    <asp:Literal ID="checkBoxIDsArray" runat="server" />
  </asp:PlaceHolder>
  <div id="vsLog"></div>
  <asp:Literal ID="BulkEditLog" runat="server" />
</asp:Panel>
</asp:PlaceHolder>
