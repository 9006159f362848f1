<%@ Page Language="C#" Inherits="Prirador.SharePoint.ListFormDesigner.CustomizeObjectView2, Prirador.SharePoint.ListFormDesigner" %>
<%@ Register TagPrefix="bf" Namespace="Prirador.BusinessFoundation.MetaForm" Assembly="Prirador.SharePoint.ListFormDesigner" %>
<%@ Import Namespace="Prirador.BusinessFoundation" %>
<%@ Import Namespace="Prirador.BusinessFoundation.MetaForm" %>
<%@ Import Namespace="Prirador.SharePoint.ListFormDesigner.MetaForm" %>
<script runat="server">
    // Designs the stored form ?ID=: shows it in the designer; the chosen section or item is edited, moved or removed.
    int FormId { get { return int.Parse(Request["ID"]); } }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (!IsPostBack) Bind();
    }

    void Bind()
    {
        FormDocument doc = SPDesignFormManager.Load(FormId);
        fRenderer.TableLayoutMode = TableLayoutModeType.Designer;
        fRenderer.FormDocumentData = doc;
        fRenderer.ListId = doc.DocumentType;
        fRenderer.WebUrl = doc.Owner;
        fRenderer.FormType = ListFormType.New;
        fRenderer.DataBind();
        ddElement.Items.Clear();
        foreach (FormRow row in doc.FormTable.Rows)
            foreach (FormCell cell in row.Cells)
                foreach (FormSection section in cell.Sections)
                {
                    ddElement.Items.Add(new ListItem("Section " + (section.Labels.Count > 0 ? section.Labels[0].Title : ""), "S" + section.Uid));
                    if (section.Control != null)
                        foreach (FormItem item in section.Control.Items)
                            ddElement.Items.Add(new ListItem("- Item " + BaseFormController.GetCurrentCultureLabel(item) + " " + item.Control.Source, "I" + item.Uid));
                }
    }

    void Change(Action<SPFormController, Guid> change)
    {
        FormDocument doc = SPDesignFormManager.Load(FormId);
        doc.Id = FormId;
        change(new SPFormController(doc), new Guid(ddElement.SelectedValue.Substring(1)));
        SPDesignFormManager.Save(doc, doc.Owner, doc.DocumentType, (int)ListFormType.New);
        Bind();
    }

    bool IsSection { get { return ddElement.SelectedValue.StartsWith("S"); } }
    void Up_Click(object sender, EventArgs e) { Change((c, uid) => { if (IsSection) c.MoveSectionUp(uid); else c.MoveFormItemUp(uid); }); }
    void Down_Click(object sender, EventArgs e) { Change((c, uid) => { if (IsSection) c.MoveSectionDown(uid); else c.MoveFormItemDown(uid); }); }
    void Remove_Click(object sender, EventArgs e) { Change((c, uid) => { if (IsSection) c.RemoveSection(uid); else c.RemoveFormItem(uid); }); }

    void Edit_Click(object sender, EventArgs e)
    {
        string page = IsSection ? "FormSectionEdit.aspx" : "FormItemEdit.aspx";
        Open(page + "?ListId=" + Server.UrlEncode(Request["ListId"]) + "&ID=" + FormId + "&uid=" + ddElement.SelectedValue.Substring(1));
    }

    void Add_Click(object sender, EventArgs e)
    {
        Open("FormItemEdit.aspx?ListId=" + Server.UrlEncode(Request["ListId"]) + "&ID=" + FormId + "&section=" + ddElement.SelectedValue.Substring(1));
    }

    void Open(string url)
    {
        ClientScript.RegisterStartupScript(GetType(), "open", "window.open('" + url + "', '_blank', 'width=600,height=400');", true);
    }
</script>
<html>
<head><title>Design form</title></head>
<body>
<form id="form1" runat="server">
  <asp:DropDownList ID="ddElement" runat="server" />
  <asp:Button ID="btnEdit" runat="server" Text="Edit" OnClick="Edit_Click" />
  <asp:Button ID="btnAdd" runat="server" Text="Add item" OnClick="Add_Click" />
  <asp:Button ID="btnUp" runat="server" Text="Up" OnClick="Up_Click" />
  <asp:Button ID="btnDown" runat="server" Text="Down" OnClick="Down_Click" />
  <asp:Button ID="btnRemove" runat="server" Text="Remove" OnClick="Remove_Click" />
  <bf:FormRenderer ID="fRenderer" runat="server" />
</form>
</body>
</html>
