<%@ Control Language="C#" Inherits="Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode.SelectorMulti, Prirador.SharePoint.Cross_SiteLookupSelector" %>
<%-- Plainest form: the two-list picker (options from SelectorUtilityService.aspx), add/remove, the value field. --%>
<table><tr>
  <td><select id="lbFrom" multiple="true" size="8" style="width:180px" runat="server"></select></td>
  <td><input type="button" id="btnAdd" value="Add &gt;" runat="server" /><br /><input type="button" id="btnRemove" value="&lt; Remove" runat="server" /></td>
  <td><select id="lbTo" multiple="true" size="8" style="width:180px" runat="server"></select></td>
</tr></table>
<asp:HiddenField ID="hfValues" runat="server" />
