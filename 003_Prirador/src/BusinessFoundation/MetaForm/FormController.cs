using System;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Threading;
using Prirador.SharePoint.ListFormDesigner.XmlTools;

namespace Prirador.BusinessFoundation.MetaForm
{
    /// <summary>
    /// Builds form layouts for one form document: a table of rows, each row of cells, each cell of
    /// sections that hold a control with its items.
    /// </summary>
    public class FormController : BaseFormController
    {
        public FormController(FormDocument fDocument)
            : base(fDocument)
        {
        }

        #region formTypes
        public const string CustomControlType = "CustomControl";
        public const string MetaPrimitiveControlType = "MetaPrimitive";

        public const string DefaultLabelValue = "[MC_DefaultLabel]";

        /// <summary>
        /// Обозначение формы по умолчанию
        /// </summary>
        [Obsolete]
        public const string BaseFormName = "[MC_BaseForm]";

        /// <summary>
        /// Обозначение формы создания по умолчанию
        /// </summary>
        [Obsolete]
        public const string CreateFormName = "[MC_CreateForm]";

        /// <summary>
        /// Обозначение формы полного просмотра по умолчанию(камерального)
        /// </summary>
        [Obsolete]
        public const string GeneralViewFormName = "[MC_GeneralViewForm]";

        /// <summary>
        /// Обозначение формы краткого просмотра по умолчанию(камерального)
        /// </summary>
        [Obsolete]
        public const string ShortViewFormName = "[MC_ShortViewForm]";

        /// <summary>
        /// Обозначение формы панели быстрого редактирования для платформы порталов
        /// </summary>
        [Obsolete]
        public const string PublicEditForm = "[MC_PublicEditForm]";

        /// <summary>
        /// Тип формы по умолчанию
        /// </summary>
        public const string BaseFormType = "[MC_BaseForm]";

        /// <summary>
        /// Тип формы создания по умолчанию
        /// </summary>
        public const string CreateFormType = "[MC_CreateForm]";

        /// <summary>
        /// Тип формы полного просмотра по умолчанию(камерального)
        /// </summary>
        public const string GeneralViewFormType = "[MC_GeneralViewForm]";
        public const string GeneralViewHistoryFormType = "[MC_GeneralViewForm_History]";

        /// <summary>
        /// Тип формы краткого просмотра по умолчанию(камерального)
        /// </summary>
        public const string ShortViewFormType = "[MC_ShortViewForm]";



        /// <summary>
        /// Тип формы панели быстрого редактирования для платформы порталов
        /// </summary>
        public const string PublicEditFormType = "[MC_PublicEditForm]";


        public const string CustomFormType = "[MC_CustomForm]";
        #endregion

        private static bool _initialized;

        /// <summary>
        /// The added item gets the default label and fieldName as its source.
        /// </summary>
        private void AddDefaultField(string fieldName)
        {
            //Проверку на существование первой секции со смартом выполняем по глубокой иерархии
            FormSection lastSection = null;
            // Takes the first section, in row, cell, section order, whose control is a smart table
            // layout; later matches are skipped because lastSection is already set.
            foreach (FormRow row in FDocument.FormTable.Rows)
                foreach (FormCell cell in row.Cells)
                    foreach (FormSection section in cell.Sections)
                        if (lastSection == null && section.Control != null && section.Control.Type.Equals(SmartTableLayoutType))
                            lastSection = section;


            // With no such section, a new one is put into the first cell of the first row,
            // creating that row and cell when the table has none.
            if (lastSection == null)
            {
                Guid guid = Guid.NewGuid();
                // The section id is a new GUID in "N" format, 32 hex digits with no hyphens.
                lastSection = new FormSection(guid.ToString("N"), 0, false, 1);
                lastSection.Labels.Add(new FormLabel(DefaultLabelValue));

                if (FDocument.FormTable.Rows.Count == 0) FDocument.FormTable.Rows.Add(new FormRow());
                if (FDocument.FormTable.Rows[0].Cells.Count == 0) FDocument.FormTable.Rows[0].Cells.Add(new FormCell());
                //Добавляем в первую ячейку первой строки 1 пустую секцию с контролом смарта
                FDocument.FormTable.Rows[0].Cells[0].Sections.Add(lastSection);
            }

            //Проверка на добавление контрола Смарта - если есть не добавляем его
            if (lastSection.Control == null)
            {
                // A new section has no control yet, so it gets a full-width smart layout with one
                // "*" column and 5 pixels of cell padding.
                FormControl contrl = new FormControl(SmartTableLayoutType);
                contrl.Width = Unit.Percentage(100).ToString();
                contrl.Uid = Guid.NewGuid().ToString("N");

                lastSection.Control = contrl;

                contrl.CellPadding = 5;
                contrl.Columns = "*";
            }

            //Добавляем в смарт лейаут поле по умолчанию
            int itemId = 1;
            // The arguments are row 1, cell 1, row span 1, col span 1, shown label, the default
            // label, a label 120 pixels wide, tab index 0, fieldName as source and editable.
            FormItem item = CreateFormItemPrimitive(1, 1, itemId, 1, true, DefaultLabelValue, Unit.Pixel(120), 0, fieldName, false);
            AddFormItem(item, lastSection);
        }



        /// <summary>
        /// Добавляет поле по умолчанию в форму, в первую секцию со смартом, если смарта нет, создает его
        /// </summary>
        public static void AddMetaPrimitive(string metaClassName, string formName, string fieldName)
        {
            // Loading can also create and store a standard form, so the document may already be
            // saved once before the field is added.
            FormDocument doc = FormController.LoadFormDocument(metaClassName, formName);
            FormController fc = new FormController(doc);
            fc.AddDefaultField(fieldName);
            SqlFormDocumentManager.Save(doc);
        }


        /// <summary>
        /// Загружает форму, если ее нет в таблице, но является дефолтной, то создает
        /// </summary>
        /// <param name="metaClassName">имя класса метаданных</param>
        /// <param name="formName">имя секции формы</param>
        /// <returns></returns>
        public static FormDocument LoadFormDocument(string metaClassName, string formName)
        {
            FormDocument formDocument = SqlFormDocumentManager.Load(metaClassName, formName);

            if (formDocument == null)
            {
                // Only the standard create, base, general view, general view history and short
                // view names are created on demand; any other missing form gives null.
                if (formName == CreateFormName || formName == BaseFormName || formName == GeneralViewFormName || formName == GeneralViewHistoryFormType || formName == ShortViewFormName)
                {
                    formDocument = FormController.CreateFormDocument(metaClassName, formName);
                    SqlFormDocumentManager.Save(formDocument);
                    // Reloads after saving so the returned document comes from the store and not
                    // from the object built here.
                    formDocument = SqlFormDocumentManager.Load(metaClassName, formName);
                }
                else
                {
                    return null;
                }
            }

            return formDocument;
        }

        /// <summary>
        /// Удаляет и заново создает форму, восстанавливает форму до руководства.
        /// </summary>
        /// <param name="metaClassName"></param>
        /// <param name="formName"></param>
        /// <returns></returns>
        public static FormDocument ReCreateFormDocument(string metaClassName, string formName)
        {
            // With no stored form, the form name also serves as its type.
            string type = formName;

            FormDocument formDocument = SqlFormDocumentManager.Load(metaClassName, formName);
            if (formDocument != null)
            {
                type = formDocument.DocumentType;

                // Only a form with a store id is deleted; after the delete the reload decides
                // whether a new one is created.
                if (formDocument.Id != null)
                {
                    SqlFormDocumentManager.Delete(formDocument);
                    formDocument = SqlFormDocumentManager.Load(metaClassName, formName);
                }
            }

            // This is also reached when the reload after a delete still finds a form, which is
            // then returned as loaded.
            if (formDocument == null)
            {
                formDocument = FormController.CreateFormDocument(metaClassName, formName, type);
                SqlFormDocumentManager.Save(formDocument);
                formDocument = SqlFormDocumentManager.Load(metaClassName, formName);
            }

            return formDocument;
        }

        /// <summary>
        /// Удаляет и заново создает форму, но если форма есть и она не удалена, то получает данную форму.
        /// </summary>
        /// <param name="metaClassName"></param>
        /// <param name="formName"></param>
        /// <returns></returns>
        public static FormDocument ReCreateFormDocument(string metaClassName, string formName, string metaUITypeId, string columns, int cellpadding)
        {
            FormDocument formDocument = SqlFormDocumentManager.Load(metaClassName, formName);
            if (formDocument != null)
            {
                if (formDocument.Id != null)
                {
                    SqlFormDocumentManager.Delete(formDocument);
                    formDocument = SqlFormDocumentManager.Load(metaClassName, formName);
                }
                else if (columns != formDocument.FormTable.Columns || cellpadding != formDocument.FormTable.CellPadding)
                {
                    formDocument = null;
                }
            }

            if (formDocument == null)
            {
                formDocument = FormController.CreateFormDocument(metaClassName, formName, metaUITypeId, columns, Unit.Percentage(100), cellpadding);
                SqlFormDocumentManager.Save(formDocument);
                formDocument = SqlFormDocumentManager.Load(metaClassName, formName);
            }

            return formDocument;
        }

        public static FormDocument CreateFormDocument(string metaClassName, string formName)
        {
            // Default layout: two columns, "50%" and "*", full width and a cell padding of 5.
            return CreateFormDocument(metaClassName, formName, formName, "50%;*", Unit.Percentage(100), 5);
        }

        public static FormDocument CreateFormDocument(string metaClassName, string formName, string metaUITypeId)
        {
            return CreateFormDocument(metaClassName, formName, metaUITypeId, "50%;*", Unit.Percentage(100), 5);
        }

        public static FormDocument CreateFormDocument(string metaClassName, string formName, string columns, Unit width, int cellPadding)
        {
            return CreateFormDocument(metaClassName, formName, formName, columns, width, cellPadding);
        }

        /// <summary>
        /// Always builds three rows: one spanning cell, one cell per column, and one more spanning
        /// cell. For "50%;*" that is cell_11 with span 2, then cell_21 and cell_22, then cell_31
        /// with span 2.
        /// </summary>
        public static FormDocument CreateFormDocument(string metaClassName, string formName, string metaUITypeId, string columns, Unit width, int cellPadding)
        {
            FormDocument formDocument = new FormDocument();
            formDocument.Owner = metaClassName;
            formDocument.Name = formName;
            formDocument.DocumentType = metaUITypeId;

            FormTable table = new FormTable();
            table.Columns = columns;
            table.Width = width.ToString();
            table.CellPadding = cellPadding;

            char[] sp = new char[1];
            sp[0] = ';';
            // Empty entries are dropped, so "50%;;*" still counts 2 columns, and an empty column
            // string counts 0, which leaves the middle row without cells.
            int cc = columns.Split(sp, StringSplitOptions.RemoveEmptyEntries).Length;

            FormRow row1 = new FormRow();
            FormCell row1cell = new FormCell();
            row1cell.ColSpan = cc;
            row1cell.Name = "cell_11";
            row1.Cells.Add(row1cell);

            table.Rows.Add(row1);

            FormRow row2 = new FormRow();
            for (int i = 0; i < cc; i++)
            {
                FormCell cell = new FormCell();
                cell.ColSpan = 1;
                cell.Name = "cell_2" + (i + 1).ToString();
                row2.Cells.Add(cell);
            }
            table.Rows.Add(row2);

            FormRow row3 = new FormRow();
            FormCell row3cell = new FormCell();
            row3cell.ColSpan = cc;
            row3cell.Name = "cell_31";
            row3.Cells.Add(row3cell);

            table.Rows.Add(row3);

            formDocument.FormTable = table;

            return formDocument;
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, so concurrent callers pass the flag
        /// check one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Init()
        {
            if (_initialized)
                return;

            _initialized = true;
        }

        /// <summary>
        /// Метод создает FormItem заполняя значения по умолчанию
        /// </summary>
        /// <returns>FormItem</returns>
        public static FormItem CreateFormItemPrimitive(int rowIndex, int cellIndex, int rowSpan, int colSpan, bool showTitle, string title,
            Unit labelWidth, short tabIndex, string sourceName, bool readOnly
            )
        {
            FormItem item = new FormItem();
            item.RowIndex = rowIndex;
            item.CellIndex = cellIndex;
            item.RowSpan = rowSpan;
            item.ColSpan = colSpan;
            item.ShowLabel = showTitle;
            item.Uid = Guid.NewGuid().ToString("N");
            // The label is tagged with the name of the current UI culture of the calling thread.
            item.Labels.Add(new FormLabel(title, Thread.CurrentThread.CurrentUICulture.Name));
            item.LabelWidth = labelWidth.ToString();
            item.TabIndex = tabIndex;

            FormControl control = new FormControl(FormController.MetaPrimitiveControlType);
            control.Source = sourceName;
            control.ReadOnly = readOnly;
            control.Uid = Guid.NewGuid().ToString("N");

            item.Control = control;
            return item;
        }
    }
}
