<%@ Control Language="C#" Inherits="Prirador.SharePoint.ImageSlider.CarouselStyleSettings, Prirador.SharePoint.ImageSlider" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
<asp:Label ID="lblDirectionImagePath" runat="server" Text="Arrows:" /> <asp:DropDownList ID="ddlDirectionImagePath" runat="server"><asp:ListItem>Circle</asp:ListItem><asp:ListItem>Arrow</asp:ListItem><asp:ListItem>BigArrow</asp:ListItem></asp:DropDownList><br />
<asp:CheckBox ID="cbMouseWheel" runat="server" Text="Mouse wheel" /><br />
<asp:CheckBox ID="cbAutoScroll" runat="server" Text="Auto scroll" /><br />
<asp:CheckBox ID="cbStartFromLastItem" runat="server" /><br />
<asp:Label ID="lblAnimSpeed" runat="server" Text="Speed (ms):" /> <asp:TextBox ID="tbxAnimSpeed" runat="server" Columns="5" /><br />
<asp:CheckBox ID="cbIsVertical" runat="server" Text="Vertical" /><br />
<asp:CheckBox ID="cbIsCircular" runat="server" /><br />
<asp:Label ID="lblVisibleItemsNumb" runat="server" Text="Visible items:" /> <asp:TextBox ID="tbxVisibleItemsNumb" runat="server" Columns="3" /><br />
<asp:Label ID="lblScrollItemsNumb" runat="server" /> <asp:TextBox ID="tbxScrollItemsNumb" runat="server" Columns="3" /><br />
