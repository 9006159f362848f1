<%@ Control Language="C#" Inherits="Prirador.SharePoint.Calendar.Exchange.Controls.ExchangeEditControl, Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="cal" Namespace="Prirador.SharePoint.Calendar.Exchange.Controls" Assembly="Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="cke" Namespace="CKEditor.NET" Assembly="CKEditor.NET" %>
<%@ Register TagPrefix="xp" Namespace="Prirador.SharePoint.Calendar.ExchangePicker" Assembly="Prirador.SharePoint.Calendar" %>
<%-- Plainest form: the controls the code-behind uses. --%>
<asp:Label ID="SaveErrorMessage" runat="server"></asp:Label>
<asp:Panel ID="MeetingPanel" runat="server"></asp:Panel>
<asp:Literal ID="ltrRecurrenceTitle" runat="server" /><asp:Literal ID="ltrOrganizerTitle" runat="server" /><asp:Literal ID="ltrTOTitle" runat="server" /><asp:Literal ID="ltrToSelectText" runat="server" /><asp:Literal ID="ltrRequiredTitle" runat="server" /><asp:Literal ID="ltrOptionalTitle" runat="server" /><asp:Literal ID="ltrResourcesTitle" runat="server" />
<asp:TextBox ID="TitleTextBox" runat="server"></asp:TextBox>
<asp:TextBox ID="LocationTextBox" runat="server"></asp:TextBox>
<SharePoint:DateTimeControl ID="StartTimeDateTime" runat="server" />
<SharePoint:DateTimeControl ID="EndTimeDateTime" runat="server" />
<cke:CKEditorControl ID="ckEditor" runat="server" />
<asp:Literal ID="ltrSubjectTitle" runat="server" /><asp:Literal ID="ltrLocationTitle" runat="server" /><asp:Literal ID="ltrStartTimeTitle" runat="server" /><asp:Literal ID="ltrEndTimeTitle" runat="server" /><asp:Literal ID="ltrDescriptionTitle" runat="server" /><asp:Literal ID="ltrAllDayEventTitle" runat="server" /><asp:Literal ID="ltrRecurrenceTitle2" runat="server" /><asp:Literal ID="ltrAttachments" runat="server" /><asp:Literal ID="ltrCategory" runat="server" />
<asp:CheckBox ID="IsAllDayCkeckBox" runat="server" AutoPostBack="true" OnCheckedChanged="IsAllDayCkeckBox_CheckedChanged"></asp:CheckBox>
<asp:CheckBox ID="IsRecurringCheckBox" runat="server" AutoPostBack="true" OnCheckedChanged="IsRecurringCheckBox_CheckedChanged"></asp:CheckBox>
<asp:Label ID="CreatedLabel" runat="server"></asp:Label>
<asp:Label ID="OrganizerLabel" runat="server"></asp:Label>
<asp:Label ID="ModifiedLabel" runat="server"></asp:Label>
<asp:Label ID="RecurrenceDescriptionLabel" runat="server"></asp:Label>
<xp:ExchangeUserEntityEditor ID="RequiredUsers" runat="server" DataSource="<%# DataSource %>" />
<xp:ExchangeUserEntityEditor ID="OptionalUsers" runat="server" DataSource="<%# DataSource %>" />
<xp:ExchangeUserEntityEditor ID="ResourceUsers" runat="server" DataSource="<%# DataSource %>" />
<SharePoint:ToolBarButton ID="InviteButton" runat="server" OnClick="OnInviteButton_Click" />
<SharePoint:ToolBarButton ID="OpenSeriesButton" runat="server" OnClick="OnSeriesButton_Click" />
<SharePoint:ToolBarButton ID="DeleteItemButton" runat="server" OnClick="OnDeleteItemButton_Click" />
<asp:Button ID="SaveButton" runat="server" OnCommand="SaveButton_Command"></asp:Button>
<asp:Button ID="CancelButton" runat="server" OnCommand="CancelButton_Command"></asp:Button>
<asp:Button ID="SaveButton2" runat="server" OnCommand="SaveButton_Command"></asp:Button>
<asp:Button ID="Button2" runat="server" OnCommand="CancelButton_Command"></asp:Button>
<table id="RecurrenceTable" runat="server"><tr><td></td></tr></table>
<asp:RadioButton ID="recurrencePatternType2" runat="server"></asp:RadioButton>
<asp:RadioButton ID="recurrencePatternType3" runat="server"></asp:RadioButton>
<asp:RadioButton ID="recurrencePatternType4" runat="server"></asp:RadioButton>
<asp:RadioButton ID="recurrencePatternType5" runat="server"></asp:RadioButton>
<asp:RadioButton ID="recurrencePatternType6" runat="server"></asp:RadioButton>
<table><tr id="RecurrenceTr" runat="server"><td></td></tr></table>
<table id="RecurrenceInfoTable" runat="server"><tr><td></td></tr></table>
<asp:RadioButton ID="dailyRecurType0" runat="server"></asp:RadioButton>
<asp:RadioButton ID="dailyRecurType1" runat="server"></asp:RadioButton>
<asp:TextBox ID="daily_dayFrequency" runat="server"></asp:TextBox>
<asp:CheckBoxList ID="weekly_multiDays" runat="server"></asp:CheckBoxList>
<asp:TextBox ID="weekly_weekFrequency" runat="server"></asp:TextBox>
<asp:RadioButton ID="monthlyRecurType0" runat="server"></asp:RadioButton>
<asp:RadioButton ID="monthlyRecurType1" runat="server"></asp:RadioButton>
<asp:TextBox ID="monthly_day" runat="server"></asp:TextBox>
<asp:TextBox ID="monthly_monthFrequency" runat="server"></asp:TextBox>
<asp:ListBox ID="monthlyByDay_weekOfMonth" runat="server"></asp:ListBox>
<asp:ListBox ID="monthlyByDay_day" runat="server"></asp:ListBox>
<asp:TextBox ID="monthlyByDay_monthFrequency" runat="server"></asp:TextBox>
<asp:RadioButton ID="yearlyRecurType0" runat="server"></asp:RadioButton>
<asp:ListBox ID="yearly_month" runat="server"></asp:ListBox>
<asp:TextBox ID="yearly_day" runat="server"></asp:TextBox>
<asp:RadioButton ID="yearlyRecurType1" runat="server"></asp:RadioButton>
<asp:ListBox ID="yearlyByDay_weekOfMonth" runat="server"></asp:ListBox>
<asp:ListBox ID="yearlyByDay_day" runat="server"></asp:ListBox>
<asp:ListBox ID="yearlyByDay_month" runat="server"></asp:ListBox>
<SharePoint:DateTimeControl ID="windowStart" runat="server" />
<SharePoint:DateTimeControl ID="windowEnd" runat="server" />
<asp:RadioButton ID="endDateRangeType0" runat="server"></asp:RadioButton>
<asp:RadioButton ID="endDateRangeType1" runat="server"></asp:RadioButton>
<asp:RadioButton ID="endDateRangeType2" runat="server"></asp:RadioButton>
<asp:TextBox ID="repeatInstances" runat="server"></asp:TextBox>
<table><tr id="trCategory" runat="server"><td></td></tr></table>
<asp:DropDownList ID="ddlCategory" runat="server"></asp:DropDownList>
<asp:DataList ID="dlAttachments" runat="server"><ItemTemplate><asp:PlaceHolder runat="server" Visible='<%# Eval("Visible") %>'><%# Eval("Name") %> <asp:LinkButton runat="server" CommandName="Delete" CommandArgument='<%# Eval("Id") %>' Text="Delete" /></asp:PlaceHolder></ItemTemplate>
<EditItemTemplate><asp:FileUpload ID="fuNewAttachment" runat="server" /><asp:Button runat="server" CommandName="Save" Text="Save" /><asp:Button runat="server" CommandName="Cancel" Text="Cancel" /></EditItemTemplate></asp:DataList>
<asp:Button ID="btnAddAttachment" runat="server"></asp:Button>
