<%@ Control Language="C#" Inherits="Prirador.SharePoint.ADUserCreateClone.WebPartUserControl, Prirador.SharePoint.ADUserCreateClone" %>
<div><asp:Label ID="ltMessage" runat="server" /></div>
<div id="divClone" runat="server"><asp:Literal ID="lbCloneComment" runat="server" /> <asp:DropDownList ID="ddlUsersToClone" runat="server" /></div>
<div id="divCreate" runat="server">
<div><asp:Literal ID="ltAccountName" runat="server" /> <asp:TextBox ID="tbAccountName" runat="server" /></div>
<div><asp:Literal ID="ltPassword" runat="server" /> <asp:TextBox ID="tbPassword" runat="server" TextMode="Password" /></div>
<div><asp:Literal ID="ltConfirmPassword" runat="server" /> <asp:TextBox ID="tbConfirmPassword" runat="server" TextMode="Password" /></div>
<div><asp:Literal ID="ltFirstName" runat="server" /> <asp:TextBox ID="tbFirstName" runat="server" /></div>
<div><asp:Literal ID="ltLastName" runat="server" /> <asp:TextBox ID="tbLastName" runat="server" /></div>
<div><asp:Literal ID="ltEmail" runat="server" /> <asp:TextBox ID="tbEmail" runat="server" /></div>
</div>
<div id="divGroups" runat="server">
<div id="divADGroups" runat="server"><asp:Literal ID="ltAvailableADUserGroups" runat="server" /> <asp:RadioButtonList ID="rblAdUserGroups" runat="server" /></div>
<div id="divSecurityGroups" runat="server"><asp:Literal ID="ltAvailableSecurityGroups" runat="server" /> <asp:CheckBoxList ID="cblAvailableSecurityGroups" runat="server" /></div>
<div id="divSpGroups" runat="server"><asp:Literal ID="ltAvailableSPUserGroups" runat="server" /> <asp:CheckBoxList ID="cblSPUserGroups" runat="server" /></div>
</div>
<div id="divButtons" runat="server"><asp:Button ID="btnCreate" runat="server" /> <asp:Button ID="btnCancel" runat="server" /></div>
