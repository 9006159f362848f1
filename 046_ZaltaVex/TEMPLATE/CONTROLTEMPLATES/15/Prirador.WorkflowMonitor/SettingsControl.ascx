<%@ Control Language="C#" Inherits="Prirador.SharePoint.WorkflowMonitor.SettingsControl, Prirador.SharePoint.WorkflowMonitor" %>
<%-- Plainest form: the rules for in-progress and error workflows, the report and the grid's limit. --%>
<h3><asp:Literal ID="ltIntervalHeader" runat="server" /></h3><p><asp:Literal ID="ltIntervalDescr" runat="server" /></p>
<p><asp:CheckBox ID="cbInProgress" runat="server" /> <asp:TextBox ID="txbInProgress" runat="server" /> <asp:DropDownList ID="ddlInProgress" runat="server"><asp:ListItem Value="Minutes">Minutes</asp:ListItem><asp:ListItem Value="Hours">Hours</asp:ListItem><asp:ListItem Value="Days">Days</asp:ListItem></asp:DropDownList>
<asp:RequiredFieldValidator ID="rqfvInProgress" ControlToValidate="txbInProgress" Enabled="false" runat="server" />
<asp:RegularExpressionValidator ID="revInProgress" ControlToValidate="txbInProgress" ValidationExpression="\d+" runat="server" /></p>
<p><asp:CheckBox ID="cbErrorOccurred" runat="server" /> <asp:TextBox ID="txbErrorOccurred" runat="server" /> <asp:DropDownList ID="ddlErrorOccurred" runat="server"><asp:ListItem Value="Minutes">Minutes</asp:ListItem><asp:ListItem Value="Hours">Hours</asp:ListItem><asp:ListItem Value="Days">Days</asp:ListItem></asp:DropDownList>
<asp:RequiredFieldValidator ID="rqfvErrorOccurred" ControlToValidate="txbErrorOccurred" Enabled="false" runat="server" />
<asp:RegularExpressionValidator ID="revErrorOccurred" ControlToValidate="txbErrorOccurred" ValidationExpression="\d+" runat="server" /></p>
<p><asp:CheckBox ID="cbAutoRestartTerminated" runat="server" /></p>
<p><asp:CheckBox ID="cbReportEnable" runat="server" /> <asp:Label ID="lblInterval" runat="server" /> <asp:TextBox ID="tbxInterval" runat="server" /> <asp:DropDownList ID="ddlInterval" runat="server"><asp:ListItem Value="Minutes">Minutes</asp:ListItem><asp:ListItem Value="Hours">Hours</asp:ListItem><asp:ListItem Value="Days">Days</asp:ListItem></asp:DropDownList>
<asp:RequiredFieldValidator ID="rqfvInterval" ControlToValidate="tbxInterval" Enabled="false" runat="server" />
<asp:RegularExpressionValidator ID="revInterval" ControlToValidate="tbxInterval" ValidationExpression="\d+" runat="server" /><br />
<asp:Label ID="lblStoreLast" runat="server" /> <asp:TextBox ID="tbxStoreLast" runat="server" /> <asp:Label ID="lblStoreLastEnd" runat="server" />
<asp:RequiredFieldValidator ID="rqfvStoreLast" ControlToValidate="tbxStoreLast" Enabled="false" runat="server" />
<asp:RegularExpressionValidator ID="revStoreLast" ControlToValidate="tbxStoreLast" ValidationExpression="\d+" runat="server" /><br />
<asp:LinkButton ID="lbtnReportList" runat="server" /></p>
<p>Limit <asp:TextBox ID="txbLimit" runat="server" /></p>
<asp:Button ID="btnOK" Text="OK" runat="server" /> <asp:Button ID="btnCancel" Text="Cancel" CausesValidation="false" runat="server" />
