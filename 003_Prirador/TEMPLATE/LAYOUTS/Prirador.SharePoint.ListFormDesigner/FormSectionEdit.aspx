<%@ Page Language="C#" Inherits="Prirador.SharePoint.ListFormDesigner.FormSectionEditPage, Prirador.SharePoint.ListFormDesigner" %>
<%@ Import Namespace="Prirador.BusinessFoundation.MetaForm" %>
<%@ Import Namespace="Prirador.SharePoint.ListFormDesigner.MetaForm" %>
<script runat="server">
    // Edits section ?uid= of the stored form ?ID=.
    FormDocument doc;
    FormSection section;

    protected override void OnLoad(EventArgs e)
    {
        doc = SPDesignFormManager.Load(int.Parse(Request["ID"]));
        doc.Id = int.Parse(Request["ID"]);
        section = new SPFormController(doc).GetSectionByUid(new Guid(Request["uid"]));
        base.OnLoad(e);
        if (IsPostBack) return;
        tbTitle.Text = section.Labels.Count > 0 ? section.Labels[0].Title : "";
        cbShowLabel.Checked = section.ShowLabel;
        cbBorder.Checked = section.BorderType == (int)BorderType.Border;
        tbColumns.Text = section.Control.Columns;
        tbCellPadding.Text = section.Control.CellPadding.ToString();
    }

    void Save_Click(object sender, EventArgs e)
    {
        if (section.Labels.Count == 0) section.Labels.Add(new FormLabel(""));
        section.Labels[0].Title = tbTitle.Text;
        section.ShowLabel = cbShowLabel.Checked;
        section.BorderType = (int)(cbBorder.Checked ? BorderType.Border : BorderType.None);
        section.Control.Columns = tbColumns.Text;
        section.Control.CellPadding = int.Parse(tbCellPadding.Text);
        SPDesignFormManager.Save(doc, doc.Owner, doc.DocumentType, (int)ListFormType.New);
        ClientScript.RegisterStartupScript(GetType(), "close", "if (window.opener) window.opener.location.href = window.opener.location.href; window.close();", true);
    }
</script>
<html>
<head><title>Section</title></head>
<body>
<form id="form1" runat="server">
  <p>Title<br /><asp:TextBox ID="tbTitle" runat="server" /> <asp:CheckBox ID="cbShowLabel" runat="server" Text="Show title" /></p>
  <p><asp:CheckBox ID="cbBorder" runat="server" Text="Border" /></p>
  <p>Columns (widths separated by ;)<br /><asp:TextBox ID="tbColumns" runat="server" /></p>
  <p>Cell padding<br /><asp:TextBox ID="tbCellPadding" runat="server" /></p>
  <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="Save_Click" />
</form>
</body>
</html>
