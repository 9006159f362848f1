<%@ Control Language="C#" Inherits="Prirador.ClockAndWeather.CONTROLTEMPLATES.AdvancedToolpartControl, Prirador.ClockAndWeather" %>
<%@ Register TagPrefix="caw" TagName="ColorPicker" Src="ColorPicker.ascx" %>
<%-- Plainest form: the controls the code-behind names. --%>
<asp:Label ID="Label1" runat="server" Text="Text colour" /><caw:ColorPicker ID="selectColorText" runat="server" /><br />
<asp:Label ID="Label2" runat="server" Text="Background colour" /><caw:ColorPicker ID="selectColorBackground" runat="server" /><br />
<asp:Label ID="Label3" runat="server" Text="Forecast" /> <asp:DropDownList ID="ddForecast" runat="server" AutoPostBack="true" /><br />
Image height <asp:TextBox ID="tbImageHeight" runat="server" Columns="4" /><br />
<asp:CheckBox ID="cbAddJQuery" runat="server" Text="Add jQuery" /><br />
<asp:Panel ID="clockPanel" runat="server">
<asp:CheckBox ID="cbEnableBackground" runat="server" AutoPostBack="true" Text="Non-working hours background" /><br />
<asp:Label ID="Label4" runat="server" Text="Non-working hours colour" /><caw:ColorPicker ID="selectColorNonWorking" runat="server" /><br />
<asp:Label ID="Label5" runat="server" Text="Working day starts" /> <asp:TextBox ID="tbPickerStartHour" runat="server" Columns="2" />:<asp:TextBox ID="tbPickerStartMin" runat="server" Columns="2" /><br />
<asp:Label ID="Label6" runat="server" Text="Working day ends" /> <asp:TextBox ID="tbPickerEndHour" runat="server" Columns="2" />:<asp:TextBox ID="tbPickerEndMin" runat="server" Columns="2" />
</asp:Panel>
