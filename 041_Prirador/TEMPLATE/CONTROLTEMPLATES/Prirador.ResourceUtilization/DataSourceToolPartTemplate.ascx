<%@ Control Language="C#" Inherits="Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates.DataSourceToolPartTemplate, Prirador.SharePoint.ResourceUtilization" %>
<%@ Register TagPrefix="ru" TagName="ColorPicker" Src="~/_controltemplates/Prirador.ResourceUtilization/ColorPicker.ascx" %>
<%-- Plainest form: the controls the code-behind names; the code fills the drop-downs from the list. --%>
<asp:Label ID="lblSiteName" runat="server" Text="Site URL" /> <asp:TextBox ID="tbxSiteName" runat="server" /> <asp:Button ID="btnRefreshSite" runat="server" Text="Refresh" /><br />
<asp:Label ID="lblLibraryName" runat="server" Text="Task list" /> <asp:DropDownList ID="ddlLibrary" runat="server" AutoPostBack="true" /><br />
Data source name <asp:TextBox ID="tbDataSourceName" runat="server" /><br />
<asp:Label ID="ldlViewName" runat="server" Text="View" /> <asp:DropDownList ID="ddlView" runat="server" /> <asp:CheckBox ID="cbUserCanChangeView" runat="server" Text="User can change view" /><br />
Title <asp:DropDownList ID="ddlTitleColumn" runat="server" /><br />
Start date <asp:DropDownList ID="ddlStartDateColumn" runat="server" /><br />
Due date <asp:DropDownList ID="ddlEndDateColumn" runat="server" /><br />
% Complete <asp:DropDownList ID="ddlPercentCompletedColumn" runat="server" /><br />
Resource (group by) <asp:DropDownList ID="ddlResourceColumn" runat="server" /> <asp:RadioButton ID="rbGroupBy1Asc" runat="server" GroupName="g1" Text="Asc" /><asp:RadioButton ID="rbGroupBy1Desc" runat="server" GroupName="g1" Text="Desc" /><br />
Then by <asp:DropDownList ID="ddlGroupBy2" runat="server" /> <asp:RadioButton ID="rbGroupBy2Asc" runat="server" GroupName="g2" Text="Asc" /><asp:RadioButton ID="rbGroupBy2Desc" runat="server" GroupName="g2" Text="Desc" /><br />
<asp:CheckBox ID="cbReadOnly" runat="server" Text="Read only" /><br />
Columns
<asp:DataGrid ID="ViewsList" runat="server" AutoGenerateColumns="false" DataKeyField="FieldID">
  <Columns>
    <asp:TemplateColumn>
      <ItemTemplate><%# Eval("DisplayName") %></ItemTemplate>
      <EditItemTemplate><asp:DropDownList ID="ddlAvailabelFields" runat="server" /></EditItemTemplate>
    </asp:TemplateColumn>
    <asp:TemplateColumn>
      <ItemTemplate><%# Eval("Width") %></ItemTemplate>
      <EditItemTemplate><asp:TextBox ID="txtWidth" runat="server" Columns="4" Text='<%# Eval("Width") %>' /></EditItemTemplate>
    </asp:TemplateColumn>
    <asp:TemplateColumn>
      <ItemTemplate>
        <asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" />
        <asp:LinkButton ID="lbUp" runat="server" CommandName="Up" CommandArgument='<%# Eval("Order") %>' />
        <asp:LinkButton ID="lbDown" runat="server" CommandName="Down" CommandArgument='<%# Eval("Order") %>' />
        <asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" />
      </ItemTemplate>
      <EditItemTemplate>
        <asp:LinkButton ID="lbSave" runat="server" CommandName="Update" />
        <asp:LinkButton ID="lbCancel" runat="server" CommandName="Cancel" />
      </EditItemTemplate>
    </asp:TemplateColumn>
  </Columns>
</asp:DataGrid>
<asp:LinkButton ID="lbCreateNewColumn" runat="server" Text="Add column" /><br />
Frozen columns <asp:TextBox ID="txbFozenColumnCount" runat="server" Columns="3" /><br />
<asp:CheckBox ID="cbShowAttachmentsIcon" runat="server" Text="Show attachments icon" /><br />
New task <asp:DropDownList ID="ddlNewFormMode" runat="server"><asp:ListItem Text="SharePoint form" /><asp:ListItem Text="All fields" /></asp:DropDownList><br />
Default values <asp:TextBox ID="txbDefaultValues" runat="server" TextMode="MultiLine" /><br />
<asp:CheckBox ID="cbShowTitleAsLink" runat="server" Text="Title as link" /><br />
Title format <asp:TextBox ID="tbTitleDisplayFormat" runat="server" /><br />
Default task duration (h) <asp:TextBox ID="tbxDefaultTaskDuration" runat="server" Columns="4" /><br />
<asp:CheckBox ID="cbCreateTaskUsingMouse" runat="server" Text="Create tasks with the mouse" /><br />
<asp:CheckBox ID="cbSingleTaskIntervalAsLink" runat="server" Text="Single task interval as link" /><br />
Additional data sources
<asp:ListView ID="lvAdditinalDataSources" runat="server">
  <LayoutTemplate><asp:PlaceHolder ID="itemPlaceholder" runat="server" /></LayoutTemplate>
  <ItemTemplate>
    <div><%# Eval("Name") %>
      <asp:LinkButton runat="server" CommandName="EditAdditinalDataSource" Text="Edit" />
      <asp:LinkButton runat="server" CommandName="DeleteAdditinalDataSource" Text="Delete" />
    </div>
  </ItemTemplate>
</asp:ListView>
<asp:LinkButton ID="lblAddAdditinalDataSource" runat="server" Text="Add data source" />
<asp:Panel ID="pnlAdditinalDataSource" runat="server" Visible="false">
  Name <asp:TextBox ID="tbAdditinalDataSourceName" runat="server" /><br />
  Site URL <asp:TextBox ID="tbAdditinalDataSourceWebURL" runat="server" /> <asp:Button ID="bntAdditinalDataSourceRefresh" runat="server" Text="Refresh" /><br />
  List <asp:DropDownList ID="ddlAdditinalDataSourceList" runat="server" AutoPostBack="true" /><br />
  View <asp:DropDownList ID="ddlAdditinalDataSourceListView" runat="server" /><br />
  Task color <ru:ColorPicker ID="cpAdditinalDataSourceTaskColor" runat="server" /><br />
  <asp:Button ID="btnAdditinalDataSourceSave" runat="server" Text="Save" /> <asp:Button ID="btnAdditinalDataSourceCancel" runat="server" Text="Cancel" />
</asp:Panel>
