<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="tf" Namespace="Prirador.SharePoint" Assembly="Prirador.SharePoint.TaggingFeature" %>
<%-- Plainest form: the rendering template TagsFieldControl names (TagFieldsRendering), with the controls it finds,
     and TagsFieldRendering, which puts the suggestion service on the page's script manager (adding one where the page has none). --%>
<SharePoint:RenderingTemplate ID="TagFieldsRendering" runat="server">
  <Template>
    <div id="lblTrialExpired" runat="server"></div>
    <div id="mainConteinerDiv" runat="server">
      <asp:Label ID="lblHelp" runat="server" /><br />
      <asp:TextBox ID="tbTest" runat="server" Columns="60" /><asp:HiddenField ID="tbOldValue" runat="server" />
      <asp:CustomValidator ID="tagValidator" runat="server" ControlToValidate="tbTest" /><asp:Label ID="lblWarning" runat="server" />
      <asp:Panel ID="divContainer" runat="server" />
      <tf:TagPickerExtender ID="ctrlPicker" runat="server" TargetControlID="tbTest" />
      <tf:TagsFieldRendering ID="suggestionService" runat="server" />
    </div>
  </Template>
</SharePoint:RenderingTemplate>
