<%@ Control Language="C#" Inherits="Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode.Selector, Prirador.SharePoint.Cross_SiteLookupSelector" %>
<%-- Plainest form: the drop-down the script fills from SelectorUtilityService.aspx, the value field, the loader image. --%>
<select id="SelectList" runat="server" priradorSearch="true"></select>
<asp:Image ID="imgLoader" ImageUrl="/_layouts/images/Prirador.Cross-SiteLookupSelector/ajax-loader.gif" style="display:none" runat="server" />
<asp:HiddenField ID="hfValues" runat="server" />
