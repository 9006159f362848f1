<%@ Control Language="C#" Inherits="Prirador.SharePoint.ImageSlider.NivoSliderSettings, Prirador.SharePoint.ImageSlider" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
Effect: <asp:DropDownList ID="ddlTransitionType" runat="server" /><br />
Pause (ms): <asp:TextBox ID="tbxInterval" runat="server" Columns="5" /><br />
Slices: <asp:TextBox ID="tbxSlices" runat="server" Columns="5" /><br />
Animation speed (ms): <asp:TextBox ID="tbxAnimSpeed" runat="server" Columns="5" /><br />
Caption opacity: <asp:TextBox ID="tbxCaptionOpacity" runat="server" Columns="5" /><br />
<asp:CheckBox ID="cbRandomImageSequence" runat="server" Text="Random start" /><br />
<asp:CheckBox ID="cbShowDirectionNav" runat="server" Text="Direction arrows" AutoPostBack="true" /><br />
<asp:CheckBox ID="cbShowDirectionNavHide" runat="server" Text="Arrows only on hover" /><br />
<asp:CheckBox ID="cbKeyboardNav" runat="server" Text="Keyboard navigation" /><br />
<asp:CheckBox ID="cbPauseOnHover" runat="server" Text="Pause on hover" /><br />
<asp:CheckBox ID="cbShowBullets" runat="server" Text="Bullets" /><br />
<asp:CheckBox ID="cbShowShadow" runat="server" Text="Shadow" /><br />
Arrows: <asp:DropDownList ID="ddlDirectionImagePath" runat="server"><asp:ListItem Value="arrow_big-nivo-slider.css">Big arrows</asp:ListItem><asp:ListItem Value="arrow_small-nivo-slider.css">Small arrows</asp:ListItem></asp:DropDownList><br />
<asp:DropDownList ID="ddlN" runat="server" Visible="false" />
