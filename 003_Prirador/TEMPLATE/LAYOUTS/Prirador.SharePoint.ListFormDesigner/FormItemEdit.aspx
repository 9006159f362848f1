<%@ Page Language="C#" Inherits="Prirador.SharePoint.ListFormDesigner.FormItemEditPage, Prirador.SharePoint.ListFormDesigner" %>
<%@ Register TagPrefix="lfd" TagName="ItemProperties" Src="~/_controltemplates/Prirador.SharePoint.ListFormDesigner/SmartTableLayoutItemPropertiesControl.ascx" %>
<%@ Import Namespace="Prirador.BusinessFoundation.MetaForm" %>
<%@ Import Namespace="Prirador.SharePoint.ListFormDesigner.MetaForm" %>
<script runat="server">
    // Edits item ?uid= of the stored form ?ID=, or adds a field item after ?section= (a section or item uid).
    FormDocument doc;
    FormItem item;

    protected override void OnLoad(EventArgs e)
    {
        doc = SPDesignFormManager.Load(int.Parse(Request["ID"]));
        doc.Id = int.Parse(Request["ID"]);
        if (Request["uid"] != null)
        {
            item = new SPFormController(doc).GetSTLItemByUid(new Guid(Request["uid"]));
            ItemProperties.Source = item.Control.Source;
        }
        base.OnLoad(e);
        if (IsPostBack || item == null) return;
        tbLabel.Text = BaseFormController.GetCurrentCultureLabel(item);
        cbShowLabel.Checked = item.ShowLabel;
        tbLabelWidth.Text = item.LabelWidth;
    }

    void Save_Click(object sender, EventArgs e)
    {
        if (item == null)
        {
            item = SPFormController.CreateFormItemPrimitive(1, 1, 1, 1, true, tbLabel.Text, Unit.Parse(tbLabelWidth.Text), 0, ItemProperties.Source, ItemProperties.ReadOnly);
            new SPFormController(doc).AddFormItem(item, new Guid(Request["section"]));
        }
        item.Labels.Clear();
        item.Labels.Add(new FormLabel(tbLabel.Text, System.Threading.Thread.CurrentThread.CurrentUICulture.Name));
        item.ShowLabel = cbShowLabel.Checked;
        item.LabelWidth = tbLabelWidth.Text;
        SPDesignFormManager.Save(doc, doc.Owner, doc.DocumentType, (int)ListFormType.New);
        ClientScript.RegisterStartupScript(GetType(), "close", "if (window.opener) window.opener.location.href = window.opener.location.href; window.close();", true);
    }
</script>
<html>
<head><title>Item</title></head>
<body>
<form id="form1" runat="server">
  <p><lfd:ItemProperties ID="ItemProperties" runat="server" /></p>
  <p>Label<br /><asp:TextBox ID="tbLabel" runat="server" Text="[MC_DefaultLabel]" /> <asp:CheckBox ID="cbShowLabel" runat="server" Text="Show label" Checked="true" /></p>
  <p>Label width<br /><asp:TextBox ID="tbLabelWidth" runat="server" Text="120px" /></p>
  <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="Save_Click" />
</form>
</body>
</html>
