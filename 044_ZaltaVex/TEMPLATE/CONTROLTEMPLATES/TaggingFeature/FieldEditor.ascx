<%@ Control Language="C#" Inherits="Prirador.SharePoint.FieldEditor, Prirador.SharePoint.TaggingFeature" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: the section "editor" and its "editorControl" (the stand-in puts their controls in PlaceHolderControls /
     PlaceHolderControl, as SharePoint's do) with NewFieldControlDiv, the path FieldEditor.GetInputControl walks, and the controls it finds. --%>
<SharePoint:InputFormSection ID="editor" runat="server">
  <SharePoint:InputFormControl ID="editorControl" runat="server">
    <div id="NewFieldControlDiv" runat="server">
      <asp:Label ID="Label5" runat="server" /><br />
      <asp:RadioButtonList ID="SiteCollectionScopeRadioButtonListR1" runat="server" AutoPostBack="true" OnSelectedIndexChanged="SiteCollectionScopeRadioButtonList_SelectedIndexChanged" />
      <asp:RadioButton ID="ConnectToExistngListRadioButton" runat="server" GroupName="TagsListSource" Text="Use an existing tag list" Checked="true" AutoPostBack="true" OnCheckedChanged="ConnectToRadioButton_CheckedChanged" />
      <asp:DropDownList ID="ddListName" runat="server" />
      <asp:RequiredFieldValidator ID="RequiredFieldValidatorLists" runat="server" ControlToValidate="ddListName" Display="Dynamic" /><br />
      <asp:RadioButton ID="CreateNewListRadioButton" runat="server" GroupName="TagsListSource" Text="Create a new tag list" AutoPostBack="true" OnCheckedChanged="ConnectToRadioButton_CheckedChanged" />
      <asp:TextBox ID="TagsListNameTextBoxR2" runat="server" />
      <asp:RequiredFieldValidator ID="ListNameRequiredFieldValidatorR2" runat="server" ControlToValidate="TagsListNameTextBoxR2" Display="Dynamic" />
      <asp:CustomValidator ID="TagsListNameValidator" runat="server" ControlToValidate="TagsListNameTextBoxR2" Display="Dynamic" />
      <asp:Label ID="RemoteSiteUrlTextBoxR1_NotValidMessage" runat="server" Visible="false" /><br />
      <asp:Label ID="Label3" runat="server" /> <asp:RadioButtonList ID="rblAllowInsertNewTags" runat="server" />
    </div>
  </SharePoint:InputFormControl>
</SharePoint:InputFormSection>
