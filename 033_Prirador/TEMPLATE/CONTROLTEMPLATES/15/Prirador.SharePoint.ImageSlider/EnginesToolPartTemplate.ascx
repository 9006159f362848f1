<%@ Control Language="C#" Inherits="Prirador.SharePoint.ImageSlider.EnginesToolPartTemplate, Prirador.SharePoint.ImageSlider" %>
<%-- Plainest form: the controls the code-behind names; the engine's settings control goes into pnlTransOpt1. --%>
<asp:Label ID="lblEngineName" runat="server" /> <asp:DropDownList ID="ddlEngineName" runat="server" AutoPostBack="true" /><br />
<asp:Label ID="lblTransOpt" runat="server" Text="Engine settings" />
<asp:Panel ID="pnlTransOpt1" runat="server" />
<asp:CheckBox ID="cbAddJQuery" runat="server" Text="Add jQuery" /><br />
