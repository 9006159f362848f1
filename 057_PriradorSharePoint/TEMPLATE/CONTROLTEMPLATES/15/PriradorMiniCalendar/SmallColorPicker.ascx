<%@ Control Language="C#" Inherits="Prirador.SharePoint.MiniCalendar.SmallColorPicker, Prirador.SharePoint.MiniCalendar" %>
<%@ Register TagPrefix="MC" Namespace="Prirador.SharePoint.MiniCalendar" Assembly="Prirador.SharePoint.MiniCalendar" %>
<%-- Plainest form: the controls the code-behind names, one after another. --%>
<div id="divColor" runat="server" style="display:inline-block;width:20px;height:12px;border:1px solid #000"></div><br />
<asp:TextBox ID="txtHexColor" runat="server" /><br />
<MC:PriradorDropDownList ID="ddSelectColor" runat="server" /><br />
