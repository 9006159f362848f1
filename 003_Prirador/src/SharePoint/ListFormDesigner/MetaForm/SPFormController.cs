/*
 * Builds the stored layout of a SharePoint list form. CreateFormDocument lays out a three-row
 * table whose first spanning cell holds one section with a SmartTableLayout control, holding one
 * MetaPrimitive item per visible, writable list field. LoadFormDocument and the
 * ReCreateFormDocument overloads look a form up by name, web URL, list id and form type, build and
 * save a new one when needed, then load it again by the same keys. ProcessForm adds one field item
 * to the first SmartTableLayout section of the controller's own document, creating that section
 * and control when missing.
 */
#region Using Directives
using System;
using Microsoft.SharePoint;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web.UI;
using Prirador.SharePoint.ListFormDesigner;
using Microsoft.SharePoint.WebControls;
using Prirador.BusinessFoundation.MetaForm;
#endregion

namespace Prirador.SharePoint.ListFormDesigner.MetaForm
{
    public class SPFormController : Prirador.BusinessFoundation.MetaForm.BaseFormController
    {
        /// <summary>
        /// Control type given to each field item built by CreateFormItemPrimitive and to the
        /// placeholder item in CreateFormDocument.
        /// </summary>
        public const string MetaPrimitiveControlType = "MetaPrimitive";

        /// <summary>
        /// Placeholder label text used for field items and for a section ProcessForm creates,
        /// instead of a field or list title.
        /// </summary>
        public const string DefaultLabelValue = "[MC_DefaultLabel]";

        public string WebUrl { get; set; }
        public string ListId { get; set; }
        public int FormType { get; set; }

        public SPFormController(FormDocument document)
            : base(document) { 
        }

        private void ProcessForm(string webUrl, string listId, string uid)
        {
            FormSection smartTableLayout = null;

            // Scans every section in row, cell, section order; the null check keeps the first
            // SmartTableLayout section even though the loops run on.
            foreach (FormRow row in this.FDocument.FormTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection section in cell.Sections)
                    {
                        if (smartTableLayout == null && section.Control != null && section.Control.Type.Equals(SmartTableLayoutType))
                        {
                            smartTableLayout = section;
                        }
                    }
                }
            }

            if (smartTableLayout == null)
            {
                var newsectuid = Guid.NewGuid();
                smartTableLayout = new FormSection(newsectuid.ToString("N"), 0, false, 1);
                smartTableLayout.Labels.Add(new FormLabel(DefaultLabelValue));

                // An empty table gets a first row and first cell here, so the Rows[0].Cells[0]
                // access below cannot fail.
                if (this.FDocument.FormTable.Rows.Count == 0)
                {
                    this.FDocument.FormTable.Rows.Add(new FormRow());
                }
                if (this.FDocument.FormTable.Rows[0].Cells.Count == 0)
                {
                    this.FDocument.FormTable.Rows[0].Cells.Add(new FormCell());
                }
                this.FDocument.FormTable.Rows[0].Cells[0].Sections.Add(smartTableLayout);
            }

            // A section found with no control, or just created, gets a full-width ("100%")
            // single-column SmartTableLayout with cell padding 5.
            if (smartTableLayout.Control == null)
            {
                FormControl tableLayout = new FormControl(SmartTableLayoutType);
                tableLayout.Width = Unit.Percentage(100).ToString();
                tableLayout.Uid = Guid.NewGuid().ToString("N");
                smartTableLayout.Control = tableLayout;

                tableLayout.CellPadding = 5;
                tableLayout.Columns = "*";
            }

            int rowIndex = 1;
            
            // Starts as true and stays so whenever the web, list or field lookup throws, since the
            // catch swallows the error. A non-GUID listId or uid, or a missing list or field,
            // therefore yields a read-only item.
            bool readOnly = true;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // A new SPSite is opened from the current site's id inside the delegate so its
                // objects carry the elevated rights; the using blocks dispose it and the web.
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(webUrl))
                    {
                        try
                        {
                            SPList list = web.Lists[new Guid(listId)];

                            readOnly = list.Fields[new Guid(uid)].ReadOnlyField;
                        }
                        catch
                        {
                        }
                    }
                }
            });
            FormItem fi = CreateFormItemPrimitive(1, 1, rowIndex, 1, true, DefaultLabelValue,
                    Unit.Pixel(120), 0, uid, readOnly);

            AddFormItem(fi, smartTableLayout);
        }

        /// <summary>
        /// Loads FormDocument or creates new one if not exists.
        /// </summary>
        /// <param name="formName">Form name</param>
        /// <param name="webUrl">Web URL</param>
        /// <param name="listId">List ID</param>
        /// <param name="formType">Type of the form.</param>
        public static FormDocument LoadFormDocument(string formName, string webUrl, string listId, int formType)
        {
            //Create new form document if not exits
            FormDocument doc = SPDesignFormManager.Load(formName, webUrl, listId, formType);
            // With nothing stored, a default layout from the three-argument CreateFormDocument is
            // passed to SqlFormDocumentManager.Save and the same keys are looked up again. The
            // method returns whatever that second lookup yields, null included.
            if (doc == null)
            {
                doc = CreateFormDocument(webUrl, listId, formName);
                SqlFormDocumentManager.Save(doc);
                doc = SPDesignFormManager.Load(formName, webUrl, listId, formType);
            }
            return doc;
        }

        /// <summary>
        /// Recreates the form document. Removes the stored document with specified name if exists and creates new one.
        /// </summary>
        /// <param name="formName">Form name</param>
        /// <param name="webUrl">Web URL</param>
        /// <param name="listId">List ID</param>
        /// <param name="formType">Type of the form.</param>
        public static FormDocument ReCreateFormDocument(string formName, string webUrl, string listId, int formType)
        {
            FormDocument doc = SPDesignFormManager.Load(formName, webUrl, listId, formType);

            if (doc != null)
            {
                // A stored form with an Id is deleted and looked up again; if another record still
                // matches the keys it is returned and nothing is rebuilt. A form without an Id is
                // returned unchanged.
                if (doc.Id != null)
                {
                    SPDesignFormManager.Delete((int)doc.Id);
                    doc = SPDesignFormManager.Load(formName, webUrl, listId, formType);
                }
            }
            // Builds the default two-column layout, saves it through SPDesignFormManager and
            // reloads it by the same keys, so the caller gets the stored form.
            if (doc == null)
            {
                doc = CreateFormDocument(webUrl, listId, formName);
                SPDesignFormManager.Save(doc, webUrl, listId, formType);
                doc = SPDesignFormManager.Load(formName, webUrl, listId, formType);
            }
            return doc;
        }

        public static FormDocument ReCreateFormDocument(string formName, string webUrl, string listId, int formType, string columns, int cellpadding)
        {
            FormDocument doc = SPDesignFormManager.Load(formName, webUrl, listId, formType);

            if (doc != null)
            {
                if (doc.Id != null)
                {
                    SPDesignFormManager.Delete((int)doc.Id);
                    
                    doc = SPDesignFormManager.Load(formName, webUrl, listId, formType);
                }
                else
                {
                    // A form without an Id is rebuilt when its table layout differs from the
                    // request. Example: stored "50%;*" with padding 0 and a request for "*" with
                    // padding 5 sets doc to null, so a one-column form with padding 5 is saved. A
                    // form reloaded after deletion skips this check.
                    if (columns != doc.FormTable.Columns || cellpadding != doc.FormTable.CellPadding)
                    {
                        doc = null;
                    }
                }
            }
            if (doc == null)
            {
                doc = CreateFormDocument(webUrl, listId, formName, formType, columns, Unit.Percentage(100), cellpadding);
                SPDesignFormManager.Save(doc, webUrl, listId, formType);
                doc = SPDesignFormManager.Load(formName, webUrl, listId, formType);
            }
            return doc;
        }

        /// <summary>
        /// Creates the new form document.
        /// </summary>
        /// <param name="webUrl">Web URL</param>
        /// <param name="listId">List ID</param>
        /// <param name="formName">Form name</param>
        public static FormDocument CreateFormDocument(string webUrl, string listId, string formName)
        {
            // Defaults: form type 1, two columns "50%;*", width 100% and no cell padding.
            return CreateFormDocument(webUrl, listId, formName, 1, "50%;*", Unit.Percentage(100), 0);
        }

        public static FormDocument CreateFormDocument(string webUrl, string listId, string formName, int formType, string columns, Unit width, int cellPadding)
        {
            FormDocument doc = new FormDocument();
            doc.Owner = webUrl;
            doc.Name = formName;
            doc.DocumentType = listId;

            FormTable table = new FormTable();
            table.Columns = columns;
            table.Width = width.ToString();
            table.CellPadding = cellPadding;
            
            // Counts the non-empty column specs: "50%;*" and "a;;b" both give 2. An empty or ";"
            // spec gives 0, so the spanning cells get ColSpan 0 and the second row has no cells.
            int cellCount = columns.Split(new string[]{";"}, StringSplitOptions.RemoveEmptyEntries).Length;

            // Rows 1 and 3 each hold one cell spanning all columns (cell_11, cell_31). Row 2 holds
            // one cell per column, named cell_2 plus the column number, e.g. cell_21 and cell_22
            // for two columns.
            FormRow row = new FormRow();
            
            FormCell cell = new FormCell();
            cell.ColSpan = cellCount;
            cell.Name = "cell_11";
            row.Cells.Add(cell);
            table.Rows.Add(row);

            FormRow row2 = new FormRow();
            for (int i = 0; i < cellCount; i++)
            {
                FormCell cell2 = new FormCell();
                cell2.ColSpan = 1;
                cell2.Name = "cell_2" + (i + 1).ToString();
                row2.Cells.Add(cell2);
            }
            table.Rows.Add(row2);
            

            FormRow row3 = new FormRow();
            FormCell cell3 = new FormCell();
            cell3.ColSpan = cellCount;
            cell3.Name = "cell_31";
            row3.Cells.Add(cell3);
            table.Rows.Add(row3);

            int sectionIndex = 0;


            var uid = Guid.NewGuid();
            FormSection sec = new FormSection(uid.ToString("N"), 1, true, ++sectionIndex);

            string title = "";
            SPList dtl = null;
            var listItems = new List<FormItem>();
            // Exceptions from opening the site or web are outside the try and propagate; only the
            // list lookup and the field scan are guarded.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(webUrl))
                    {
                        try
                        {
                            dtl = web.Lists[new Guid(listId)];
                            // title is set before the fields are scanned, so if the scan throws,
                            // the section still shows the list title and keeps the items added so
                            // far.
                            title = dtl.Title;
                            int listRowIndex = 1;
                            AddMetaFormItems(dtl, ref listRowIndex, listItems);
                        }
                        catch
                        {
                        }
                    }
                }
            });

            // Labels take the current UI culture's name. An empty title, as after a failed lookup,
            // falls back to the label "Section 1".
            if (!string.IsNullOrEmpty(title))
            {
                sec.Labels.Add(new FormLabel(title, System.Threading.Thread.CurrentThread.CurrentUICulture.Name));
            }
            else
            {
                sec.Labels.Add(new FormLabel("Section 1", System.Threading.Thread.CurrentThread.CurrentUICulture.Name));
            }

            // Only the first row's spanning cell gets a section; the cells of rows 2 and 3 stay
            // empty.
            cell.Sections.Add(sec);

            FormControl tableLayout = new FormControl(SmartTableLayoutType);
            tableLayout.Width = Unit.Percentage(100).ToString();
            tableLayout.Uid = Guid.NewGuid().ToString("N");
            sec.Control = tableLayout;
            tableLayout.CellPadding = cellPadding;
            
            // The inner layout has a single "*" column whatever the table's own columns are.
            tableLayout.Columns = "*";
            int rowIndex = 1;
            
            var itemsCollectio = new List<FormItem>();
            // A failed list lookup leaves one placeholder item labelled "Item 1" with an empty
            // source; a list with no editable fields gives an empty layout.
            if (!string.IsNullOrEmpty(title))
            {
                itemsCollectio.AddRange(listItems);
            }
            else
            {
                FormItem fi = BaseFormController.CreateFormItemCustom(1, 1, 1, 1, true, "Item 1",
                    Unit.Pixel(120), 0, MetaPrimitiveControlType, string.Empty);

                itemsCollectio.Add(fi);
            }
            tableLayout.Items.AddRange(itemsCollectio);

            doc.FormTable = table;
            return doc;
        }

        private static void AddMetaFormItems(SPList list, ref int rowIndex, List<FormItem> items)
        {
            if (list != null)
            {
                foreach (SPField field in list.Fields)
                {
                    // Keeps visible, writable fields and drops the attachments, all-day,
                    // recurrence data and recurrence id fields, plus any field rendered as a
                    // recurrence control. SmartTableLayoutItemPropertiesControl applies the same
                    // filter to its field list.
                    if (!field.Hidden && !field.ReadOnlyField
                        && field.Id != SPBuiltInFieldId.Attachments
                        && field.Id != SPBuiltInFieldId.fAllDayEvent
                        && field.Id != SPBuiltInFieldId.RecurrenceData
                        && field.Id != SPBuiltInFieldId.RecurrenceID
                        && !(field.FieldRenderingControl is RecurrenceField))
                    {
                        int rowSpan = 1;
                        // Each kept field goes to cell 1 of the next row, so fields 1..n take rows
                        // 1..n of the caller's counter. readOnly is always false here because the
                        // filter already dropped read-only fields. The source is the field id in
                        // default hyphenated GUID form.
                        FormItem item = CreateFormItemPrimitive(rowIndex, 1, rowSpan, 1, true, DefaultLabelValue,
                            Unit.Pixel(120), 0, field.Id.ToString(), field.ReadOnlyField);
                        items.Add(item);
                        rowIndex += rowSpan;
                    }
                }
            }
        }

        /// <summary>
        /// Each call makes fresh "N" form GUIDs for the item and its control, so building twice for
        /// one field gives different uids. labelWidth is stored as its string form, e.g.
        /// Unit.Pixel(120) becomes "120px".
        /// </summary>
        public static FormItem CreateFormItemPrimitive(int rowIndex, int cellIndex, int rowSpan, int colSpan, bool showTitle,
            string title, Unit labelWidth, short tabIndex, string sourceName, bool readOnly)
        {
            FormItem fItem = new FormItem();
            fItem.RowIndex = rowIndex;
            fItem.CellIndex = cellIndex;
            fItem.RowSpan = rowSpan;
            fItem.ColSpan = colSpan;
            fItem.ShowLabel = showTitle;
            fItem.Uid = Guid.NewGuid().ToString("N");
            fItem.Labels.Add(new FormLabel(title, System.Threading.Thread.CurrentThread.CurrentUICulture.Name));
            fItem.LabelWidth = labelWidth.ToString();
            fItem.TabIndex = tabIndex;

            FormControl control = new FormControl(MetaPrimitiveControlType);
            control.Source = sourceName;
            control.ReadOnly = readOnly;
            control.Uid = Guid.NewGuid().ToString("N");
            fItem.Control = control;

            return fItem;
        }
    }
}
