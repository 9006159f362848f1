<%@ Control Language="C#" Inherits="Prirador.SharePoint.ImageSlider.EngineHoverSlideSettings, Prirador.SharePoint.ImageSlider" %>
<%-- Plainest form: the controls the code-behind names; table layout (rows, columns) or custom CSS (zones). --%>
<asp:Label ID="lblFieldName" runat="server" /> <asp:TextBox ID="tbxFieldName" runat="server" /><br />
<asp:Label ID="lblInterval" runat="server" /> <asp:TextBox ID="tbxInterval" runat="server" Columns="5" /><br />
<asp:Label ID="lblAnimSpeed" runat="server" /> <asp:TextBox ID="tbxAnimSpeed" runat="server" Columns="5" /><br />
<asp:Label ID="lblTransitionType" runat="server" /> <asp:DropDownList ID="ddlTransitionType" runat="server"><asp:ListItem>random</asp:ListItem><asp:ListItem>right</asp:ListItem><asp:ListItem>left</asp:ListItem><asp:ListItem>top</asp:ListItem><asp:ListItem>bottom</asp:ListItem><asp:ListItem>rightFade</asp:ListItem><asp:ListItem>leftFade</asp:ListItem><asp:ListItem>topFade</asp:ListItem><asp:ListItem>bottomFade</asp:ListItem></asp:DropDownList><br />
<asp:Label ID="lblSlideAllImage" runat="server" /> <asp:RadioButtonList ID="rblSlideImages1" runat="server"><asp:ListItem Value="true">All images</asp:ListItem><asp:ListItem Value="false">One image</asp:ListItem></asp:RadioButtonList>
<asp:Label ID="lblCssStyle" runat="server" Text="Layout:" /> <asp:DropDownList ID="ddlCssStyle" runat="server" AutoPostBack="true"><asp:ListItem>Table</asp:ListItem><asp:ListItem>Custom CSS</asp:ListItem></asp:DropDownList><br />
<asp:Panel ID="pnlCssTableStyle" runat="server">
  <asp:Label ID="lblRows" runat="server" /> <asp:TextBox ID="tbxRows" runat="server" Columns="3" /><br />
  <asp:Label ID="lblCols" runat="server" /> <asp:TextBox ID="tbxCols" runat="server" Columns="3" /><br />
</asp:Panel>
<asp:Panel ID="pnlCssCustom" runat="server">
  <asp:Label ID="lblCustomCssZoneNumber" runat="server" /> <asp:TextBox ID="tbxCustomCssZoneNumber" runat="server" Columns="3" /><br />
  <asp:Button ID="btnCustomCss" runat="server" Text="Edit CSS" /><asp:HiddenField ID="hfCustomCss" runat="server" />
</asp:Panel>
