<%@ Control Language="C#" Inherits="Prirador.SharePoint.Calendar.Templates.SmallColorPicker, Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="cal" Namespace="Prirador.SharePoint.Calendar.Templates" Assembly="Prirador.SharePoint.Calendar" %>
<%-- Plainest form: the controls the code-behind uses. --%>
<div id="divColor" runat="server"></div>
<asp:TextBox ID="txtHexColor" runat="server"></asp:TextBox>
<cal:PriradorDropDownList ID="ddSelectColor" runat="server" />
