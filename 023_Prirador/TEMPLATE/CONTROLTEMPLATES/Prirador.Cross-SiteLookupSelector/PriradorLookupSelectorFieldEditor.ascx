<%@ Control Language="C#" Inherits="Prirador.SharePoint.Cross_SiteLookupSelector.PriradorLookupSelectorFieldEditor, Prirador.SharePoint.Cross_SiteLookupSelector" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: the column settings, the controls the code-behind names, section by section. --%>
<asp:PlaceHolder ID="phLicense" runat="server" />
<asp:Label ID="lblError" ForeColor="Red" runat="server" />
<SharePoint:InputFormControl ID="ifcSiteUrl" runat="server">
  <asp:TextBox ID="tbxSiteUrl" runat="server" /> <asp:Button ID="btnRefreshSiteUrl" runat="server" />
  <br /><asp:CheckBox ID="cbUseWebService" AutoPostBack="true" runat="server" />
  <asp:Panel ID="pnlLogin" runat="server">
    <asp:Label ID="lblLogin" runat="server" /> <asp:TextBox ID="tbxLogin" runat="server" />
    <asp:Label ID="lblPassword" runat="server" /> <asp:TextBox ID="tbxPassword" TextMode="Password" runat="server" />
  </asp:Panel>
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="ifcList" LabelText="Get information from this list" runat="server">
  <asp:DropDownList ID="ddlLookupFieldTargetList" AutoPostBack="true" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="ifcDispColumn" LabelText="In this column" runat="server">
  <asp:DropDownList ID="ddlDisplayColumn" runat="server" />
  <br /><asp:CheckBox ID="cbAllowMultiplevalues" runat="server" /> <asp:CheckBox ID="cbRmvDplItems" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="ifcShowOtherColumns" runat="server">
  <asp:DropDownList ID="ddlShowOtherColumns" runat="server" /> <asp:Button ID="btnAdd" runat="server" />
  <asp:ListBox ID="lbShowOtherColumns" runat="server" />
  <asp:Button ID="btnUp" runat="server" /> <asp:Button ID="btnDown" runat="server" /> <asp:Button ID="btnRemove" runat="server" />
  <br /><asp:Label ID="lblShowAdditionalFields" runat="server" /> <asp:CheckBoxList ID="cblShowAdditionalFields" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="ifcDepend" runat="server">
  <asp:CheckBox ID="cbDepend" AutoPostBack="true" runat="server" />
  <asp:Panel ID="pnlDepend" runat="server">
    <asp:Label ID="lblFilter" runat="server" /> <asp:DropDownList ID="ddlFilter" runat="server" />
    <br /><asp:Label ID="lblTriggerColumnGroup" runat="server" /> <asp:DropDownList ID="ddlTriggerColumnGroup" AutoPostBack="true" runat="server" />
    <br /><asp:Label ID="lblTrigger" runat="server" /> <asp:DropDownList ID="ddlTrigger" runat="server" />
  </asp:Panel>
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="ifcFilterExpr" runat="server">
  <asp:RadioButtonList ID="rblFE" AutoPostBack="true" runat="server" />
  <asp:PlaceHolder ID="phLV" runat="server" />
  <asp:PlaceHolder ID="phFE" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="ifcConvert" runat="server">
  <asp:LinkButton ID="lbtnConvert" runat="server" />
  <asp:Panel ID="pnlConvert" Visible="false" runat="server">
    <asp:Label ID="lblConvert" runat="server" /> <asp:DropDownList ID="ddlConvert" runat="server" /> <asp:Button ID="btnConvert" runat="server" />
  </asp:Panel>
</SharePoint:InputFormControl>
