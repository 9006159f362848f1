/*
 * Renders a SharePoint list form from a FormDocument as nested table layouts. CreateChildControls
 * loads the document if none is held, builds an outer TableLayout from its FormTable column widths
 * and row spans, and binds it to data from an SPFormController. Each outer item raises
 * tLayout_ItemCreated, which finds the matching FormSection, skips it when its handler reports
 * disabled, adds a header template and, for SmartTableLayout sections, adds a nested grid whose
 * items raise stl_ItemCreated. That handler opens the list under elevated privileges and places a
 * SharePoint field label and field control for each MetaPrimitive item. Settings live in
 * ViewState, but the document itself is kept there only in Designer mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Xml.Serialization;
using Prirador.SharePoint.ListFormDesigner.MetaForm;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

namespace Prirador.BusinessFoundation.MetaForm
{
    /// <summary>
    /// Derives from CompositeDataBoundControl, so the framework calls CreateChildControls both when
    /// binding and when rebuilding the controls on postback from the stored item count.
    /// </summary>
    public class FormRenderer : CompositeDataBoundControl
    {
        /// <summary>
        /// A column entry equal to this marker becomes Unit.Empty instead of a parsed width; for
        /// Columns "120px;*;30%" the list is 120px, Empty, 30%.
        /// </summary>
        const string DBL_STAR = "*";
        /// <summary>
        /// Key under which the stylesheet link is registered with the page, so several renderers on
        /// one page emit a single link.
        /// </summary>
        const string _FormRenderStyleKey = "973068B4-791A-4901-868B-6C9AA1FFE082";
        /// <summary>
        /// Overwritten in tLayout_ItemCreated before each instantiation, so the layout mode decides
        /// which header template each section gets.
        /// </summary>
        private ITemplate sectionHeaderTemplate;
        /// <summary>
        /// Request-scoped copy of the form definition; FormDocumentData decides when it is also
        /// kept in ViewState.
        /// </summary>
        private FormDocument _FormDocument;

        /// <summary>
        /// In Designer mode the document round-trips through ViewState, so it must be storable
        /// there; in View mode it is held for one request and CreateChildControls reloads it by
        /// FormName.
        /// </summary>
        public FormDocument FormDocumentData
        {
            get
            {
                // Lazily restores the document from ViewState on first read, only in Designer
                // mode; in any other mode a null field stays null.
                if(_FormDocument == null)
                {
                    if(TableLayoutMode == TableLayoutModeType.Designer && this.ViewState["FormDocumentData"] != null)
                    {
                        _FormDocument = (FormDocument)this.ViewState["FormDocumentData"];
                    }
                }
                return _FormDocument;
            }
            set
            {
                // Persists only when TableLayoutMode is already Designer, so set the mode before
                // the document or the designer copy is lost on postback.
                if(TableLayoutMode == TableLayoutModeType.Designer)
                {
                    this.ViewState["FormDocumentData"] = value;
                }
                _FormDocument = value;
                if(_FormDocument != null)
                {
                    // Copies the owner and name into ViewState-backed properties so the document
                    // can be loaded again by name after a postback.
                    ClassName = _FormDocument.Owner;
                    FormName = _FormDocument.Name;
                }
            }
            
        }

        /// <summary>
        /// Reads as Display until set; it picks which stored form LoadFormDocument returns and,
        /// through GetControlMode, the mode of the field controls.
        /// </summary>
        public ListFormType FormType
        {
            get
            {
                if(this.ViewState["_FormType"] == null)
                {
                    return ListFormType.Display;
                }
                return (ListFormType)this.ViewState["_FormType"];
            }
            set
            {
                this.ViewState["_FormType"] = value;
            }
        }

        public TableLayoutModeType TableLayoutMode
        {
            get
            {
                // First read stores View into ViewState, so an unset control behaves as a
                // view-mode renderer.
                if(this.ViewState["_TableLayoutMode"] == null)
                {
                    this.ViewState["_TableLayoutMode"] = TableLayoutModeType.View;
                }
                return (TableLayoutModeType)this.ViewState["_TableLayoutMode"];
            }
            set
            {
                this.ViewState["_TableLayoutMode"] = value;
            }
        }

        /// <summary>
        /// Filled by CreateChildControls with the client id of the outer layout table; empty before
        /// that runs.
        /// </summary>
        public string TableContainer
        {
            get
            {
                if(this.ViewState["_TableContainer"] != null)
                {
                    return this.ViewState["_TableContainer"].ToString();
                }
                return string.Empty;
            }
            set
            {
               this.ViewState["_TableContainer"] = value;
            }
        }

        public string PlaceName
        {
            get
            {
                if(this.ViewState["_PlaceName"] != null)
                {
                    return (string)this.ViewState["_PlaceName"];
                }
                return string.Empty;
            }
            set
            {
               this.ViewState["_PlaceName"] = value;
            }
        }

        public string ClassName
        {
            get
            {
                if(this.ViewState["ClassName"] != null)
                {
                    return (string)this.ViewState["ClassName"];
                }
                return string.Empty;
            }
            set
            {
                this.ViewState["ClassName"] = value;
            }
        }

        public string FormName
        {
            get
            {
                if(this.ViewState["FormName"] != null)
                {
                    return (string)this.ViewState["FormName"];
                }
                return string.Empty;
            }
            set
            {
                this.ViewState["FormName"] = value;
            }
        }

        /// <summary>
        /// Content instantiated from this template gets a TableLayoutItem as its container.
        /// </summary>
        [TemplateContainer(typeof(TableLayoutItem))]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [Browsable(false)]
        [DefaultValue(null)]
        public ITemplate SectionHeaderTemplate
        {
            get
            {
                return sectionHeaderTemplate;
            }
            set
            {
                sectionHeaderTemplate = value;
            }
        }

        /// <summary>
        /// Applied to a section's nested smart table only when that section's BorderType is 1.
        /// </summary>
        public string SectionTableCssClass
        {
            get
            {
                if(this.ViewState["_SectionTableCssClass"] != null)
                {
                    return this.ViewState["_SectionTableCssClass"].ToString();
                }
                return "borderType1TableLayoutSection";
            }
            set
            {
                this.ViewState["_SectionTableCssClass"] = value;
            }
        }

        /// <summary>
        /// Passed to each nested SmartTableLayout as its design-mode item class.
        /// </summary>
        public string DesignPrimitiveCssClass
        {
            get
            {
                if(this.ViewState["_DesignPrimitiveCssClass"] != null)
                {
                    return this.ViewState["_DesignPrimitiveCssClass"].ToString();
                }
                return "designSmartTableLayoutItem";
            }
            set
            {
                this.ViewState["_DesignPrimitiveCssClass"] = value;
            }
        }

        /// <summary>
        /// Passed to the outer TableLayout as its design-mode item class.
        /// </summary>
        public string DesignSectionItemCssClass
        {
            get
            {
                if(this.ViewState["_DesignSectionItemCssClass"] != null)
                {
                    return this.ViewState["_DesignSectionItemCssClass"].ToString();
                }
                return "designTableLayoutItem";
            }
            set
            {
                this.ViewState["_DesignSectionItemCssClass"] = value;
            }
        }

        /// <summary>
        /// Passed to the outer TableLayout as its design-mode cell class.
        /// </summary>
        public string DesignTableLayoutCellCssClass
        {
            get
            {
                if(this.ViewState["_DesignTableLayoutCellCssclass"] != null)
                {
                    return this.ViewState["_DesignTableLayoutCellCssclass"].ToString();
                }
                return "designTableLayoutCell";
            }
            set
            {
                this.ViewState["_DesignTableLayoutCellCssclass"] = value;
            }
        }

        public string PrimitiveLabelCssClass
        {
            get
            {
                if(this.ViewState["_PrimitiveLabelCssClass"] != null)
                {
                    return this.ViewState["_PrimitiveLabelCssClass"].ToString();
                }
                return "labelSmartTableLayoutItem";
            }
            set
            {
                this.ViewState["_PrimitiveLabelCssClass"] = value;
            }
        }

        public bool ShowDescription
        {
            get
            {
                // First read stores false into ViewState.
                if(this.ViewState["ShowDescription"] == null)
                {
                    this.ViewState["ShowDescription"] = false;
                }
                return (bool)this.ViewState["ShowDescription"];
            }
            set
            {
                this.ViewState["ShowDescription"] = value;
            }
        }

        public string DescriptionCssClass
        {
            get
            {
                if(this.ViewState["DescriptionCssClass"] == null)
                {
                    this.ViewState["DescriptionCssClass"] = "";
                }
                return this.ViewState["DescriptionCssClass"].ToString();
            }
            set
            {
                this.ViewState["DescriptionCssClass"] = value;
            }
        }
        public string DescriptionAttribute
        {
            get
            {
                // First read stores "Description" into ViewState as the default.
                if(this.ViewState["DescriptionAttribute"] == null)
                {
                    this.ViewState["DescriptionAttribute"] = "Description";
                }
                return this.ViewState["DescriptionAttribute"].ToString();
            }
            set
            {
                this.ViewState["DescriptionAttribute"] = value;
            }
        }
        /// <summary>
        /// Passed to SPSite.OpenWeb and to every SPFormController this control creates; empty when
        /// unset.
        /// </summary>
        public string WebUrl
        {
            get
            {
                if(this.ViewState["WebUrl"] != null)
                {
                    return this.ViewState["WebUrl"].ToString();
                }
                else
                {
                    return "";
                }

            }
            set
            {
                this.ViewState["WebUrl"] = value;
            }
        }
        /// <summary>
        /// List id as text; stl_ItemCreated parses it as a Guid, and any other text leaves the
        /// field primitives unrendered.
        /// </summary>
        public string ListId
        {
            get
            {
                if (this.ViewState["ListId"] != null)
                {
                    return this.ViewState["ListId"].ToString();
                }
                else
                {
                    return "";
                }
            }
            set
            {
                this.ViewState["ListId"] = value;
            }
        }
        /// <summary>
        /// Plain field rather than ViewState, so the value holds only for the current request.
        /// </summary>
        private object _DataItem;
        public object DataItem
        {
            get
            {
                return _DataItem;
            }
            set
            {
                _DataItem = value;
            }
        }

        /// <summary>
        /// Returns the item count that CompositeDataBoundControl stores: 1 when a form document was
        /// found and laid out, 0 otherwise. On postback the base class calls this again with
        /// dataBinding false, so the layout is rebuilt but DataBind is not called.
        /// </summary>
        protected override int CreateChildControls(System.Collections.IEnumerable dataSource, bool dataBinding)
        {
            TableLayout tLayout = new TableLayout();
            tLayout.ID = "_tLayout";
            // Added to Controls before ClientID is read so the id carries this control's naming
            // container prefix.
            Controls.Add(tLayout);
            TableContainer = tLayout.ClientID;
            tLayout.DesignCellCssClass = DesignTableLayoutCellCssClass;
            tLayout.DesignItemCssClass = DesignSectionItemCssClass;

            // The ClassName and FormName getters return empty strings when unset, so only a
            // missing document triggers this load, which uses the stored form name, web, list and
            // form type.
            if (FormDocumentData == null && ClassName != null && FormName != null)
            {
                FormDocumentData = SPFormController.LoadFormDocument(FormName, WebUrl, ListId, (int)this.FormType);
            }
            if (FormDocumentData != null)
            {
                FormTable ft = FormDocumentData.FormTable;
                // Subscribed before DataBind so every item created during binding gets its section
                // content.
                tLayout.ItemCreated += new TableLayout.ItemCreatedEventHandler(tLayout_ItemCreated);
                tLayout.TableLayoutMode = TableLayoutMode;

                // Zero or negative padding leaves the layout's own default in place.
                if (ft.CellPadding > 0)
                {
                    tLayout.TableLayoutCellPadding = ft.CellPadding;
                }
                tLayout.TableLayoutStyle = new TableStyle();
                if (!string.IsNullOrEmpty(ft.Width))
                {
                    tLayout.TableLayoutStyle.Width = Unit.Parse(ft.Width);
                }
                // Columns is a ';'-separated width list and empty entries are dropped, so
                // "100px;;*" yields two columns; Unit.Parse throws on text it can't read.
                var columnsArr = ft.Columns.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                var colUnits = new List<Unit>();
                for (var i = 0; i < columnsArr.Length; i++)
                {
                    var u = columnsArr[i];
                    var unt = Unit.Empty;
                    if (!u.Equals(DBL_STAR))
                    {
                        unt = Unit.Parse(u);
                    }
                    colUnits.Add(unt);
                }
                tLayout.TableLayoutColumns = colUnits;
                
                // One string per row holding its cells' column spans, e.g. a row whose cells span
                // 1 and 2 gives "1;2".
                var dss = new List<string>();

                foreach (var row in ft.Rows)
                {
                    var lst = new List<string>();
                    foreach (var cell in row.Cells)
                    {
                        lst.Add(cell.ColSpan.ToString());   
                    }
                    dss.Add(string.Join(";", lst.ToArray()));
         
                }
                tLayout.TableLayoutRows = dss;
                // Configured with the same web, list and form type that both item handlers use, so
                // lookups by Uid resolve against the same document.
                var formController = new SPFormController(FormDocumentData);
                formController.WebUrl = WebUrl;
                formController.ListId = ListId;
                formController.FormType= (int)FormType;
                tLayout.DataSource = formController.GetTableLayoutDataSource();
                if (dataBinding)
                {
                    tLayout.DataBind();
                }
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Called for each outer layout item; the item's Uid must match a FormSection, otherwise
        /// the item is left empty.
        /// </summary>
        void tLayout_ItemCreated(TableLayoutItemEventArgs e)
        {
            Guid itemUid = e.Item.Uid;
            var formController = new SPFormController(FormDocumentData);
            formController.WebUrl = WebUrl;
            formController.ListId = ListId;
            formController.FormType = (int)FormType;
            FormSection section = formController.GetSectionByUid(itemUid);

            if (section == null)
            {
                return;
            }
            // A section with a handler is skipped entirely, header included, when the resolved
            // handler reports disabled; a name that resolves to null leaves the section shown.
            if (!string.IsNullOrEmpty(section.HandlerName))
            {
                var user = FormDocument.ResolveHandler(FormDocumentData, section.HandlerName);
                if (user != null && !user.IsEnable(FormDocumentData) )
                {
                    return;
                }
            }
            // Designer mode gets the editing header, every other mode the default one.
            if (TableLayoutMode == TableLayoutModeType.Designer)
            {
                SectionHeaderTemplate = new TableLayoutHeaderDesignerTemplate();
            }
            else
            {
                SectionHeaderTemplate = new TableLayoutHeaderDefaultTemplate();
                
            }

            SectionHeaderTemplate.InstantiateIn(e.Item);
            // A section without a control shows only its header.
            if (section.Control == null)
            {
                return;
            }

            // Only SmartTableLayout controls get nested content; a section with any other control
            // type keeps just the header.
            if (section.Control.Type.Equals("SmartTableLayout"))
            {
                SmartTableLayout stl = new SmartTableLayout();
                stl.ItemCreated += new SmartTableLayout.ItemCreatedEventHandler(stl_ItemCreated);
                // ID built from the section Uid as 32 hex digits keeps each nested layout's id
                // distinct within this renderer.
                stl.ID = "smartTL_" + itemUid.ToString("N");
                // Added to the item before its properties are set, so it is already in the control
                // tree when they are assigned.
                e.Item.Controls.Add(stl);
                stl.TableLayoutMode = TableLayoutMode;
                stl.DesignItemCssClass = DesignPrimitiveCssClass;
                if (section.Control.CellPadding > 0)
                {
                    stl.TableLayoutCellPadding = section.Control.CellPadding;
                }
                if (!string.IsNullOrEmpty(section.Control.Width))
                {
                    stl.TableLayoutStyle.Width = Unit.Parse(section.Control.Width);
                }
                // BorderType 1 is the only value that applies SectionTableCssClass.
                if (section.BorderType == 1)
                {
                    stl.TableLayoutStyle.CssClass = SectionTableCssClass;
                }
                // Same column parsing as the outer table: "*" becomes Unit.Empty.
                var columnsArr = section.Control.Columns.Split(new string[]{";"}, StringSplitOptions.RemoveEmptyEntries);
                var colUnits = new List<Unit>();
                for(var i =0; i< columnsArr.Length; i++)
                {
                    var u = columnsArr[i];
                    var unt = Unit.Empty;
                    if(!u.Equals(DBL_STAR))
                    {
                        unt = Unit.Parse(u);
                    }
                    colUnits.Add(unt);
                }

                stl.SmartTableLayoutColumns = colUnits;
                // The section Uid must be a Guid string; a malformed one throws here.
                stl.DataSource = formController.GetSmartTableLayoutDataSource(new Guid(section.Uid));
            }
        }

        /// <summary>
        /// Called for each nested grid item; resolves its FormItem by Uid and leaves the item empty
        /// when none is found or when its handler reports disabled.
        /// </summary>
        void stl_ItemCreated(SmartTableLayoutItemEventArgs e)
        {
            Guid itemUid = e.Item.Uid;
            var formController = new SPFormController(FormDocumentData);
            formController.WebUrl = WebUrl;
            formController.ListId = ListId;
            formController.FormType = (int)FormType;
            FormItem fi = formController.GetSTLItemByUid(itemUid);
            if(fi == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(fi.HandlerName))
            {
                var user = FormDocument.ResolveHandler(FormDocumentData, fi.HandlerName);
                if (user != null && !user.IsEnable(FormDocumentData))
                {
                    return;
                }
            }
            GetResourceString(FormDocumentData.DocumentType);
            Control primControl = null;
            // Only MetaPrimitive items get a field label and editor.
            if(fi.Control.Type.Equals("MetaPrimitive"))
            {
                // Runs as the application pool account; the SPSite is opened inside the delegate
                // so it carries the elevated rights.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // Saves the flag and turns it off so an access-denied error throws inside the
                    // delegate instead of redirecting to an access-denied page; it is set back at
                    // the end.
                    bool catchDenied = SPSecurity.CatchAccessDeniedException;
                    SPSecurity.CatchAccessDeniedException = false;
                    SPList ilist = null;
                    SPField f = null;
                    // The site is reopened by the current site's id, and the web by WebUrl.
                    using (SPSite esite = new SPSite(SPContext.Current.Site.ID))
                    {
                       using(SPWeb eiweb = esite.OpenWeb(WebUrl))
                        {
                        try
                        {

                            // The list comes from ListId and the field from the item's Source,
                            // both read as Guids; an exception here is swallowed, leaving ilist or
                            // f null so no table is built.
                            ilist = eiweb.Lists[new Guid(this.ListId)];
                            f = ilist.Fields[new Guid(fi.Control.Source)];
                        }
                        catch
                        {

                        }
                        }

                    primControl = e.Item;
                    // Builds a one-row table with a label cell and a body cell styled with
                    // SharePoint's form label and form body CSS classes.
                    if (primControl != null && fi.Control.Type.Equals("MetaPrimitive") && ilist != null && f != null)
                    {
                        var _table = new Table();                                

                        e.Item.Controls.Add(_table);
                        _table.CellPadding = 0;
                        _table.CellSpacing = 0;
                        _table.Width = Unit.Percentage(100);
                        var _tableRow = new TableRow();
                        _table.Rows.Add(_tableRow);
                        var _tableLabelCell = new TableCell();
                        _tableRow.Cells.Add(_tableLabelCell);
                        _tableLabelCell.VerticalAlign = System.Web.UI.WebControls.VerticalAlign.Top;
                        _tableLabelCell.CssClass = "ms-formlabel";
                        _tableLabelCell.Style.Add(HtmlTextWriterStyle.Margin, "0px");
                        // LabelWidth is optional; when set it is parsed as a Unit and fixes the
                        // label column width.
                        if (!string.IsNullOrEmpty(fi.LabelWidth))
                        {
                            _tableLabelCell.Width = Unit.Parse(fi.LabelWidth);
                        }
                        // Label and editor are both set to the mode matching FormType.
                        FieldLabel flabel = new FieldLabel()
                        {
                            ControlMode = GetControlMode(),
                            ListId = ilist.ID,
                            FieldName = f.InternalName
                        };
                        _tableLabelCell.Controls.Add(flabel);

                        // FieldRenderingControl is the field type's own editor; when it is null
                        // the body cell stays empty.
                        BaseFieldControl fc = f.FieldRenderingControl;
                        if (fc != null)
                        {
                            fc.ControlMode = GetControlMode();
                            fc.ListId = ilist.ID;
                            fc.FieldName = f.InternalName;
                        }
                        var tableControlCell = new TableCell();
                        tableControlCell.CssClass = "ms-formbody";
                        _tableRow.Cells.Add(tableControlCell);
                        tableControlCell.VerticalAlign = System.Web.UI.WebControls.VerticalAlign.Top;
                        if (fc != null)
                        {
                            tableControlCell.Controls.Add(fc);
                        }                        
                        tableControlCell.Style.Add(HtmlTextWriterStyle.Margin, "0px");
                        primControl.Controls.Add(_table);
                    }
                    }

                    // Puts back the caller's setting once the field work is done.
                    SPSecurity.CatchAccessDeniedException = catchDenied;
                });
            }
        }

        /// <summary>
        /// Display maps to SPControlMode.Display; every other form type gives SPControlMode.New.
        /// </summary>
        private SPControlMode GetControlMode()
        {
            switch (FormType)
            {
                case ListFormType.Display:
                    return SPControlMode.Display;
                default:
                    return SPControlMode.New;
            }
        }

        /// <summary>
        /// Returns null for any key.
        /// </summary>
        private string GetResourceString(string resourceKey)
        {
            return null;
        }

        protected override void OnLoad(EventArgs e)
        {

            base.OnLoad(e);
        }

        /// <summary>
        /// The stylesheet is registered here, before base pre-render, because client script blocks
        /// must be registered before the page renders.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            RenderScriptAndStyles();
            base.OnPreRender(e);
        }

        void RenderScriptAndStyles()
        {
            // Checking by page type and key means the link is emitted once no matter how many
            // renderers the page holds.
            if (!this.Page.ClientScript.IsClientScriptBlockRegistered(this.Page.GetType(), _FormRenderStyleKey))
            {
                this.Page.ClientScript.RegisterClientScriptBlock(this.Page.GetType(), _FormRenderStyleKey, string.Format("<link type='text/css' rel='stylesheet' href='{0}' />", "/_layouts/Prirador.SharePoint.ListFormDesigner/Styles/TableLayoutStyle.css"));
            }
        }
    }
}
