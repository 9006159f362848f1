<%@ Control Language="C#" Inherits="Prirador.SharePoint.ImageSlider.ImageSizeToolPartTemplate, Prirador.SharePoint.ImageSlider" %>
<%@ Register TagPrefix="is" TagName="ColorPicker" Src="~/_controltemplates/15/Prirador.SharePoint.ImageSlider/ColorPicker.ascx" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
<asp:Label ID="lblImageWidth" runat="server" Text="Width:" /> <asp:TextBox ID="tbxImageWidth" runat="server" Columns="5" /><br />
<asp:Label ID="lblImageHeight" runat="server" Text="Height:" /> <asp:TextBox ID="tbxImageHeight" runat="server" Columns="5" /><br />
<asp:Label ID="lblImageReSize" runat="server" Text="Resize mode:" />
<asp:RadioButton ID="rbtnReSize" runat="server" GroupName="ReSize" Text="Resize" />
<asp:RadioButton ID="rbtnCrop" runat="server" GroupName="ReSize" Text="Crop" />
<asp:RadioButton ID="rbtnFit" runat="server" GroupName="ReSize" Text="Fit" /><br />
<asp:Label ID="lblImageCaptionCSS" runat="server" Text="Background colour:" />
<is:ColorPicker ID="selectColorBackground1" runat="server" />
<input type="text" id="color1" runat="server" style="display:none" />
