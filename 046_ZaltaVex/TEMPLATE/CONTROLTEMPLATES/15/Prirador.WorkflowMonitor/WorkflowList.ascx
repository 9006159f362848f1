<%@ Control Language="C#" Inherits="Prirador.SharePoint.WorkflowMonitor.WorkflowList, Prirador.SharePoint.WorkflowMonitor" %>
<%-- Plainest form: the workflow instances grid (DataWorker pages it), its tool bar place and the status counts. --%>
<asp:PlaceHolder ID="phLicense" runat="server" />
<asp:PlaceHolder ID="toolbarPlaceHolder" runat="server" />
<asp:UpdatePanel ID="gvUpdatePanel" UpdateMode="Conditional" runat="server"><ContentTemplate>
  <asp:ObjectDataSource ID="odsWorkflows" runat="server" TypeName="Prirador.SharePoint.WorkflowMonitor.GridViewHelper.DataWorker, Prirador.SharePoint.WorkflowMonitor" SelectMethod="GetWorkflows"
      SelectCountMethod="GetWorkflowsCount" EnablePaging="true" MaximumRowsParameterName="maximumRows" StartRowIndexParameterName="startRowIndex" />
  <asp:GridView ID="gvWorkflows" runat="server" DataSourceID="odsWorkflows" AutoGenerateColumns="false" AllowPaging="true" AllowSorting="true" DataKeyNames="InstanceId,WebId">
    <Columns>
      <asp:TemplateField>
        <HeaderTemplate><asp:CheckBox ID="HeaderLevelCheckBox" runat="server" /></HeaderTemplate>
        <ItemTemplate><asp:CheckBox ID="RowLevelCheckBox" runat="server" /></ItemTemplate>
      </asp:TemplateField>
      <asp:HyperLinkField HeaderText="Workflow" DataTextField="ParentAssociationName" DataNavigateUrlFields="WorkflowUrl" SortExpression="ParentAssociationName" />
      <asp:HyperLinkField HeaderText="List" DataTextField="ListTitle" DataNavigateUrlFields="ListUrl" SortExpression="ListTitle" />
      <asp:HyperLinkField HeaderText="Item" DataTextField="ItemName" DataNavigateUrlFields="ItemUrl" SortExpression="ItemName" />
      <asp:HyperLinkField HeaderText="Status" DataTextField="Status" DataNavigateUrlFields="WorkflowUrl" SortExpression="Status" />
      <asp:BoundField HeaderText="Started" DataField="Started" SortExpression="Started" />
      <asp:HyperLinkField HeaderText="Initiator" DataTextField="InitiatorName" DataNavigateUrlFields="InitiatorUrl" SortExpression="InitiatorName" />
    </Columns>
  </asp:GridView>
  <asp:PlaceHolder ID="phStatistics" runat="server">
    Total: <asp:Label ID="lblTotal" runat="server" /> In progress: <asp:Label ID="lblInProgress" runat="server" />
    Error occurred: <asp:Label ID="lblErrorOccurred" runat="server" /> Canceled: <asp:Label ID="lblCanceled" runat="server" />
    Completed: <asp:Label ID="lblCompleted" runat="server" /> Failed on start: <asp:Label ID="lblFailedOnStart" runat="server" />
  </asp:PlaceHolder>
</ContentTemplate></asp:UpdatePanel>
