<%@ Page Language="C#" Inherits="Prirador.SharePoint.MainSettingsPage, Prirador.SharePoint.TaggingFeature" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: the master page's PlaceHolderMain as a panel; six sections ("{type}FormSection" holding "{type}FormControl" with its
     inputs: the stand-in puts them in PlaceHolderControls / PlaceHolderControl, as SharePoint's do), the tag lists grid, the create-list panel, Save, Cancel. --%>
<html><head runat="server"><title>Tagging settings</title></head>
<body><form id="aspnetForm" runat="server">
<asp:Panel ID="PlaceHolderMain" runat="server">
  <SharePoint:InputFormSection ID="allowAddListsFormSection" runat="server">
    <SharePoint:InputFormControl ID="allowAddListsFormControl" runat="server">
      <asp:RadioButtonList ID="rblAllowAddLists" runat="server" />
    </SharePoint:InputFormControl></SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="autoCompleteMaxCountFormSection" runat="server">
    <SharePoint:InputFormControl ID="autoCompleteMaxCountFormControl" runat="server">
      <asp:TextBox ID="tbAutoCompleteMaxCount" runat="server" />
    </SharePoint:InputFormControl></SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="maxTagsCountFormSection" runat="server">
    <SharePoint:InputFormControl ID="maxTagsCountFormControl" runat="server">
      <asp:TextBox ID="tbMaxTagsCount" runat="server" />
    </SharePoint:InputFormControl></SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="helpStringFormSection" runat="server">
    <SharePoint:InputFormControl ID="helpStringFormControl" runat="server">
      <asp:TextBox ID="tbHelpString" runat="server" />
    </SharePoint:InputFormControl></SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="delimiterFormSection" runat="server">
    <SharePoint:InputFormControl ID="delimiterFormControl" runat="server">
      <asp:DropDownList ID="ddDelimiter" runat="server"><asp:ListItem Value=";">;</asp:ListItem><asp:ListItem Value=",">,</asp:ListItem></asp:DropDownList>
    </SharePoint:InputFormControl></SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="fontSizeFormSection" runat="server">
    <SharePoint:InputFormControl ID="fontSizeFormControl" runat="server">
      <asp:TextBox ID="tbMinFont" runat="server" /> <asp:TextBox ID="tbMaxFont" runat="server" />
    </SharePoint:InputFormControl></SharePoint:InputFormSection>
  <SharePoint:SPGridView ID="tagsLists" runat="server" />
  <a href="#" onclick="document.getElementById('panelCreateTagList').style.display='block'; return false;">+</a>
  <asp:Panel ID="panelCreateTagList" runat="server">
    <asp:TextBox ID="tbTagsListName" runat="server" />
    <asp:ImageButton ID="btnAddTagsList" runat="server" AlternateText="Add" ImageUrl="/_layouts/images/TaggingFeature/attention.gif" />
    <asp:ImageButton ID="btnImgCancel" runat="server" AlternateText="Cancel" ImageUrl="/_layouts/images/TaggingFeature/attention.gif" />
  </asp:Panel>
  <script type="text/javascript">function priradorHidePanel(b) { b.parentNode.style.display = 'none'; }</script>
  <asp:Button ID="btn_Submit" runat="server" /> <asp:Button ID="btn_Cancel" runat="server" />
</asp:Panel>
</form></body></html>
