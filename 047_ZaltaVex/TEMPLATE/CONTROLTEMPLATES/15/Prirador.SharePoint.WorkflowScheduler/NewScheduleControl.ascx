<%@ Control Language="C#" Inherits="Prirador.SharePoint.WorkflowScheduler.ControlTemplates.Prirador.SharePoint.WorkflowScheduler.NewScheduleControl, Prirador.SharePoint.WorkflowScheduler" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="ws" TagName="TimeControl" Src="~/_controltemplates/15/Prirador.SharePoint.WorkflowScheduler/TimeControl.ascx" %>
<%-- Plainest form: the schedule's seven steps, the controls the code-behind names. --%>
<asp:PlaceHolder ID="phInnerControl1" runat="server" />
<asp:UpdatePanel ID="UpdatePanel1" runat="server"><ContentTemplate>
<asp:PlaceHolder ID="phSettings" runat="server">
  <h3><asp:Label ID="lblStep1" runat="server" /></h3><asp:Label ID="lblStep1Descr" runat="server" />
  <p><asp:Label ID="lblJobName" runat="server" /> <asp:TextBox ID="tbxJobName" runat="server" /> <asp:Label ID="errJobName" ForeColor="Red" runat="server" /></p>
  <p><asp:CheckBox ID="cbJobEnable" runat="server" /><asp:Label ID="lblJobEnable" runat="server" />
     <asp:CheckBox ID="cbIsAsync" runat="server" /><asp:Label ID="lblIsAsync" runat="server" />
     <asp:CheckBox ID="cbCancelWf" runat="server" /><asp:Label ID="lblCancel" runat="server" /></p>
  <h3><asp:Label ID="lblStep2" runat="server" /></h3><asp:Label ID="lblStep2Descr" runat="server" />
  <p><asp:Label ID="lblList" runat="server" /></p>
  <p><asp:RadioButton ID="rbtnWorfklowTypeList" GroupName="WorkflowType" Checked="true" AutoPostBack="true" runat="server" />
     <asp:DropDownList ID="ddlList" AutoPostBack="true" runat="server" /> <asp:Label ID="errList" ForeColor="Red" runat="server" /></p>
  <p><asp:RadioButton ID="rbtnWorfklowTypeSite" GroupName="WorkflowType" AutoPostBack="true" runat="server" />
     <asp:DropDownList ID="ddlSite" AutoPostBack="true" runat="server" /> <asp:Label ID="errSite" ForeColor="Red" runat="server" /></p>
  <h3><asp:Label ID="lblStep3" runat="server" /></h3><asp:Label ID="lblStep3Descr" runat="server" />
  <asp:Label ID="lblStartOption" runat="server" />
  <asp:Panel ID="pnlStartOption" runat="server">
    <p><asp:RadioButton ID="rbtnAll" GroupName="StartOption" Checked="true" AutoPostBack="true" runat="server" /> <asp:CheckBox ID="cbIncludeFolder" runat="server" /></p>
    <p><asp:RadioButton ID="rbtnListView" GroupName="StartOption" AutoPostBack="true" runat="server" /> <asp:DropDownList ID="ddlListView" AutoPostBack="true" runat="server" />
       <asp:Label ID="errListView" ForeColor="Red" runat="server" /> <asp:CheckBox ID="cbListViewItemsLimit" runat="server" /></p>
    <p><asp:RadioButton ID="rbtnItem" GroupName="StartOption" AutoPostBack="true" runat="server" /> <asp:DropDownList ID="ddlItems" runat="server" /> <asp:Label ID="errListItems" ForeColor="Red" runat="server" /></p>
    <p><asp:RadioButton ID="rbtnCAML" GroupName="StartOption" AutoPostBack="true" runat="server" /> <asp:TextBox ID="tbxCAML" TextMode="MultiLine" runat="server" /></p>
  </asp:Panel>
  <h3><asp:Label ID="lblStep4" runat="server" /></h3><asp:Label ID="lblStep4Descr" runat="server" />
  <p><asp:Label ID="lblSelectWorkflow" runat="server" /> <asp:DropDownList ID="ddlWorkflows" AutoPostBack="true" runat="server" /> <asp:Label ID="errWorkflows" ForeColor="Red" runat="server" /></p>
  <h3><asp:Label ID="lblStep5" runat="server" /></h3><asp:Label ID="lblStep5Descr" runat="server" />
  <p><asp:Label ID="lblEventData" runat="server" /> <asp:TextBox ID="tbxEventData" TextMode="MultiLine" runat="server" /></p>
  <h3><asp:Label ID="lblStep6" runat="server" /></h3><asp:Label ID="lblStep6Descr" runat="server" />
  <p><asp:Label ID="lblTimeTrigger" runat="server" /></p>
  <ws:TimeControl ID="vTimeControl" runat="server" />
  <h3><asp:Label ID="lblStep7" runat="server" /></h3><asp:Label ID="lblStep7Descr" runat="server" /><asp:Label ID="Label3" runat="server" />
  <p><asp:CheckBox ID="cbSpecificAccount" AutoPostBack="true" runat="server" /><asp:Label ID="lblSpecificAccount" runat="server" />
     <SharePoint:PeopleEditor ID="peSpecificAccount" runat="server" /> <asp:Label ID="errSpecificAccount" ForeColor="Red" runat="server" /></p>
  <p><asp:Button ID="btnOK" Text="OK" runat="server" /> <asp:Button ID="btnCancel" Text="Cancel" runat="server" /></p>
  <asp:Label ID="lblError" ForeColor="Red" runat="server" />
</asp:PlaceHolder>
</ContentTemplate></asp:UpdatePanel>
<asp:UpdateProgress ID="updateProgress" AssociatedUpdatePanelID="UpdatePanel1" runat="server"><ProgressTemplate>...</ProgressTemplate></asp:UpdateProgress>
