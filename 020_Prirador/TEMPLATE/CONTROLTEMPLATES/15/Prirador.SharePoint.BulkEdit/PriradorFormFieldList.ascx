<%@ Control Language="C#" Inherits="Prirador.SharePoint.BulkEdit.PriradorFormFieldList, Prirador.SharePoint.BulkEdit" %>
<%-- Plainest form: the content type choice and the panel the code-behind puts the field editors in. --%>
<asp:Panel ID="pnlCntType" runat="server"><asp:CheckBox ID="cbChangeCT" runat="server" Text="Content type" /> <asp:DropDownList ID="ddlContentType" runat="server" /></asp:Panel>
<asp:Panel ID="pnlFields" runat="server" />
