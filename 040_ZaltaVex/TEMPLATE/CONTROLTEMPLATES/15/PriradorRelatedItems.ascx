<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: RelatedItemsControl's rendering templates, each an UpdatePanel "UpdatePanel" the related grid fills. --%>
<SharePoint:RenderingTemplate ID="RelatedItemsFieldControlEdit" runat="server">
  <Template><asp:UpdatePanel ID="UpdatePanel" runat="server" UpdateMode="Conditional"><ContentTemplate></ContentTemplate></asp:UpdatePanel></Template>
</SharePoint:RenderingTemplate>
<SharePoint:RenderingTemplate ID="RelatedItemsFieldControlDisplay" runat="server">
  <Template><asp:UpdatePanel ID="UpdatePanel" runat="server" UpdateMode="Conditional"><ContentTemplate></ContentTemplate></asp:UpdatePanel></Template>
</SharePoint:RenderingTemplate>
