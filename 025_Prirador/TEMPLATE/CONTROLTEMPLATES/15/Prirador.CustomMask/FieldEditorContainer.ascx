<%@ Control Language="C#" Inherits="Prirador.CustomMask.FieldEditorContainer, Prirador.CustomMask" %>
<div><asp:Image ID="imgContainerIco" runat="server" /> <asp:Label ID="lblContainerTitle" runat="server" />
<asp:ImageButton ID="btnUp" runat="server" AlternateText="Up" /> <asp:ImageButton ID="btnDown" runat="server" AlternateText="Down" /> <asp:ImageButton ID="btnDel" runat="server" AlternateText="Delete" />
<asp:PlaceHolder ID="phEditorControl1" runat="server" /></div>
