<%@ Control Language="C#" Inherits="Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates.DataSourceToolPartTemplate, Prirador.SharePoint.TaskManager" %>
<%@ Register TagPrefix="gv" TagName="ColorPicker" Src="~/_controltemplates/15/Prirador.SharePoint.TaskManager/ColorPicker.ascx" %>
<%-- Plainest form: the controls the code-behind names; the code fills the drop-downs from the list. --%>
<asp:Label ID="lblSiteName" runat="server" Text="Site URL" /> <asp:TextBox ID="tbxSiteName" runat="server" /> <asp:Button ID="btnRefreshSite" runat="server" Text="Refresh" /><br />
<asp:Label ID="lblLibraryName" runat="server" Text="Task list" /> <asp:DropDownList ID="ddlLibrary" runat="server" AutoPostBack="true" /><br />
<asp:Label ID="ldlViewName" runat="server" Text="View" /> <asp:DropDownList ID="ddlView" runat="server" /> <asp:CheckBox ID="cbUserCanChangeView" runat="server" Text="User can change view" /><br />
Title <asp:DropDownList ID="ddlTitleColumn" runat="server" /><br />
Start date <asp:DropDownList ID="ddlStartDateColumn" runat="server" /><br />
Due date <asp:DropDownList ID="ddlEndDateColumn" runat="server" /><br />
% Complete <asp:DropDownList ID="ddlPercentCompletedColumn" runat="server" /><br />
Parent task <asp:DropDownList ID="ddlParentTaskColumn" runat="server" /><br />
Predecessors <asp:DropDownList ID="ddlPredecessorTaskColumn" runat="server" /><br />
Resources <asp:DropDownList ID="ddlResourceColumn" runat="server" /><br />
Move tasks <asp:Button ID="btnActivateMoveTask" runat="server" Text="Activate" /><asp:Button ID="btnDeactivateMoveTask" runat="server" Text="Deactivate" /><br />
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
Group by <asp:DropDownList ID="ddlGroupBy1" runat="server" /> <asp:RadioButton ID="rbGroupBy1Asc" runat="server" GroupName="g1" Text="Asc" /><asp:RadioButton ID="rbGroupBy1Desc" runat="server" GroupName="g1" Text="Desc" /><br />
Then by <asp:DropDownList ID="ddlGroupBy2" runat="server" /> <asp:RadioButton ID="rbGroupBy2Asc" runat="server" GroupName="g2" Text="Asc" /><asp:RadioButton ID="rbGroupBy2Desc" runat="server" GroupName="g2" Text="Desc" /><br />
<asp:CheckBox ID="cbShowAttachmentsIcon" runat="server" Text="Show attachments icon" /><br />
<asp:CheckBox ID="cbAutoCalculateSummaryTaskProgress" runat="server" Text="Calculate summary task progress" /><br />
New task <asp:DropDownList ID="ddlNewFormMode" runat="server">
  <asp:ListItem Text="SharePoint form" /><asp:ListItem Text="All fields" /><asp:ListItem Text="Title only" /><asp:ListItem Text="Content type and title" />
</asp:DropDownList><br />
Default values <asp:TextBox ID="txbDefaultValues" runat="server" TextMode="MultiLine" /><br />
<asp:CheckBox ID="cbShowTitleAsLink" runat="server" Text="Title as link" /><br />
<asp:CheckBox ID="cbShowEmptyDateTask" runat="server" Text="Show tasks without dates" /><br />
Default task duration (h) <asp:TextBox ID="tbxDefaultTaskDuration" runat="server" Columns="4" /><br />
<asp:CheckBox ID="cbEnforcePredecessorDependencies" runat="server" Text="Enforce predecessor dependencies" /><br />
<asp:CheckBox ID="cbShowOutlineNumber" runat="server" Text="Show outline number" /><br />
Color coding
<asp:ListView ID="lvColorCodings" runat="server">
  <LayoutTemplate><asp:PlaceHolder ID="itemPlaceholder" runat="server" /></LayoutTemplate>
  <ItemTemplate>
    <div><%# Eval("Name") %>
      <asp:LinkButton runat="server" CommandName="EditColorCodingInfo" Text="Edit" />
      <asp:LinkButton runat="server" CommandName="DeleteColorCodingInfo" Text="Delete" />
      <asp:ImageButton ID="ibtnMoveUp" runat="server" CommandName="MoveUpColorCodingInfo" AlternateText="Up" ImageUrl="/_layouts/15/images/Prirador.SharePoint.TaskManager/arrowup.png" />
      <asp:ImageButton ID="ibtnMoveDown" runat="server" CommandName="MoveDownColorCodingInfo" AlternateText="Down" ImageUrl="/_layouts/15/images/Prirador.SharePoint.TaskManager/arrowdown.png" />
    </div>
  </ItemTemplate>
</asp:ListView>
<asp:LinkButton ID="lblAddTaskColorSchema" runat="server" Text="Add color coding" />
<asp:Panel ID="pnlColorCodingEdit" runat="server" Visible="false">
  Name <asp:TextBox ID="tbColorCodingName" runat="server" /><br />
  <asp:CheckBox ID="cbTaskColor" runat="server" Text="Task color" /> <gv:ColorPicker ID="cpTaskColor" runat="server" /><br />
  <asp:CheckBox ID="cbTaskBorderColor" runat="server" Text="Task border color" /> <gv:ColorPicker ID="cpTaskBorderColor" runat="server" /><br />
  <asp:CheckBox ID="cbTaskProgressColor" runat="server" Text="Progress color" /> <gv:ColorPicker ID="cpTaskProgressColor" runat="server" /><br />
  <asp:CheckBox ID="cbBackgroundRowColor" runat="server" Text="Row background" /> <gv:ColorPicker ID="cpBackgroundRowColor" runat="server" /><br />
  <asp:CheckBox ID="cbForegroundRowColor" runat="server" Text="Row text" /> <gv:ColorPicker ID="cpForegroundRowColor" runat="server" /><br />
  Flag <asp:DropDownList ID="ddlTaskFlag" runat="server">
    <asp:ListItem Text="None" /><asp:ListItem Text="Green" /><asp:ListItem Text="Yellow" /><asp:ListItem Text="Red" /><asp:ListItem Text="Orange" />
    <asp:ListItem Text="Blue" /><asp:ListItem Text="Black" /><asp:ListItem Text="Star" /><asp:ListItem Text="Burst" />
  </asp:DropDownList><br />
  <asp:ListView ID="lvColorCodingConditions" runat="server">
    <LayoutTemplate><asp:PlaceHolder ID="itemPlaceholder" runat="server" /></LayoutTemplate>
    <ItemTemplate>
      <div>
        <asp:DropDownList ID="ddlColorCodingConditionFieldName" runat="server" />
        <asp:DropDownList ID="ddlColorCodingConditionOperator" runat="server">
          <asp:ListItem Value="0" Text="=" /><asp:ListItem Value="1" Text="&lt;&gt;" /><asp:ListItem Value="2" Text="&gt;" /><asp:ListItem Value="3" Text="&lt;" />
          <asp:ListItem Value="4" Text="&gt;=" /><asp:ListItem Value="5" Text="&lt;=" /><asp:ListItem Value="6" Text="Contains" /><asp:ListItem Value="7" Text="Ends with" /><asp:ListItem Value="8" Text="Starts with" />
        </asp:DropDownList>
        <asp:TextBox ID="tbColorCodingConditionFilterValue" runat="server" Text='<%# Eval("FilterValue") %>' />
        <asp:LinkButton runat="server" CommandName="DeleteColorCodingCondition" Text="Delete" />
      </div>
    </ItemTemplate>
  </asp:ListView>
  <asp:LinkButton ID="lbColorCodingConditionAdd" runat="server" Text="Add condition" /><br />
  <asp:Button ID="btnColorCodingConditionSave" runat="server" Text="Save" /> <asp:Button ID="btnColorCodingConditionCancel" runat="server" Text="Cancel" />
</asp:Panel>
