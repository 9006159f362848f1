<%@ Page Language="C#" Inherits="Prirador.SharePoint.ListFormDesigner.FormDocumentEditPage, Prirador.SharePoint.ListFormDesigner" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Prirador.BusinessFoundation.MetaForm" %>
<%@ Import Namespace="Prirador.SharePoint.ListFormDesigner.MetaForm" %>
<script runat="server">
    // New form (?ListId=) or the form the settings page put in the session (?uid=).
    FormDocument Document { get { return Request["uid"] == null ? null : Session[Request["uid"]] as FormDocument; } }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (IsPostBack || Document == null) return;
        tbName.Text = Document.Name;
        tbName.Enabled = false;
        tbColumns.Text = Document.FormTable.Columns;
        tbCellPadding.Text = Document.FormTable.CellPadding.ToString();
    }

    void Save_Click(object sender, EventArgs e)
    {
        string webUrl = SPContext.Current.Web.Url, listId = Request["ListId"];
        FormDocument doc = Document ?? SPFormController.CreateFormDocument(webUrl, listId, tbName.Text, (int)ListFormType.New, tbColumns.Text, Unit.Percentage(100), int.Parse(tbCellPadding.Text));
        doc.FormTable.Columns = tbColumns.Text;
        doc.FormTable.CellPadding = int.Parse(tbCellPadding.Text);
        SPDesignFormManager.Save(doc, webUrl, listId, (int)ListFormType.New);
        ClientScript.RegisterStartupScript(GetType(), "close", "if (window.opener) window.opener.location.href = window.opener.location.href; window.close();", true);
    }
</script>
<html>
<head><title>Form</title></head>
<body>
<form id="form1" runat="server">
  <p>Name<br /><asp:TextBox ID="tbName" runat="server" /></p>
  <p>Columns (widths separated by ;)<br /><asp:TextBox ID="tbColumns" runat="server" Text="50%;*" /></p>
  <p>Cell padding<br /><asp:TextBox ID="tbCellPadding" runat="server" Text="0" /></p>
  <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="Save_Click" />
</form>
</body>
</html>
