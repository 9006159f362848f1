/*
 * Renders a data-bound grid layout. TableLayoutColumns gives the column widths, and each
 * TableLayoutRows entry is a semicolon list of column spans for one row. BindItems first
 * normalizes every row so its spans add up to the column count, then builds the table. It then
 * puts each data item, as a div wrapping a templated TableLayoutItem, into the cell named by its
 * 1-based RowIndex and CellIndex. Layout settings and the bound source live in view state under
 * keys prefixed with the control ID, so a postback rebuilds the same table without rebinding.
 * Designer mode shows every cell with CSS hooks, and standard view hides rows left empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Web.UI.HtmlControls;

namespace Prirador.BusinessFoundation
{
    /// <summary>
    /// Composite control whose whole child tree is rebuilt by CreateChildControls; ItemCreated lets
    /// a page adjust each item before it is data-bound.
    /// </summary>
    public class TableLayout : CompositeDataBoundControl
    {
        /// <summary>
        /// Backing delegate for ItemCreated; it is null while nobody is subscribed, which
        /// OnItemCreated checks before invoking it.
        /// </summary>
        private ItemCreatedEventHandler onItemCreated;
        public event ItemCreatedEventHandler ItemCreated
        {
            add { onItemCreated += value; }
            remove { onItemCreated -= value; }
        }

        protected virtual void OnItemCreated(TableLayoutItemEventArgs e)
        {
            if (onItemCreated != null)
                onItemCreated(e);
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [Browsable(false)]
        [DefaultValue(null)]
        [TemplateContainer(typeof(TableLayoutItem))]
        public ITemplate ItemTemplate
        {
            get { return itemTemplate; }
            set { itemTemplate = value; }
        }

        /// <summary>
        /// Handlers receive only the event args, with no sender argument.
        /// </summary>
        public delegate void ItemCreatedEventHandler(TableLayoutItemEventArgs e);

        /// <summary>
        /// Attribute names written on every item's wrapper div, carrying the item Uid and the fixed
        /// value TableLayout.
        /// </summary>
        private const string TABLE_REFERENCE_ID = "mc_tableitem_uid";
        private const string TABLE_REFERENCE_CLASSNAME = "mc_tableitem_class";

        /// <summary>
        /// Set to this control's ClientID during binding, so it stays empty until items have been
        /// bound at least once.
        /// </summary>
        public string TableContainer
        {
            get
            {
                if (this.ViewState[this.ID + "_TableContainer"] != null)
                    return this.ViewState[this.ID + "_TableContainer"].ToString();
                else
                    return string.Empty;
            }
            set
            {
                this.ViewState[this.ID + "_TableContainer"] = value;
            }
        }

        /// <summary>
        /// Kept in a field, not in view state, so it holds only what was set during the current
        /// request; zero or less adds no padding style.
        /// </summary>
        private int tableLayoutCellPadding;

        public int TableLayoutCellPadding
        {
            get { return tableLayoutCellPadding; }
            set { tableLayoutCellPadding = value; }
        }


        [NotifyParentProperty(true)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public TableStyle TableLayoutStyle
        {
            get { return tableLayoutStyle; }
            set { tableLayoutStyle = value; }
        }

        private ITemplate itemTemplate = null;
        private TableStyle tableLayoutStyle = null;
        /// <summary>
        /// Designer renders every cell with a non-breaking space and the design CSS classes;
        /// StandardView hides rows that received no items.
        /// </summary>
        private TableLayoutModeType tableLayoutMode = TableLayoutModeType.StandardView;
        public TableLayoutModeType TableLayoutMode
        {
            get { return tableLayoutMode; }
            set { tableLayoutMode = value; }
        }

        /// <summary>
        /// CSS class put on each item div, used only in Designer mode and only when not empty.
        /// </summary>
        public string DesignItemCssClass
        {
            get
            {
                return (this.ViewState[this.ID + "_DesignItemCssClass"] != null) ? this.ViewState[this.ID + "_DesignItemCssClass"].ToString() : string.Empty;
            }
            set
            {
                this.ViewState[this.ID + "_DesignItemCssClass"] = value;
            }
        }

        /// <summary>
        /// CSS class for every cell in Designer mode; ignored when empty.
        /// </summary>
        public string DesignCellCssClass
        {
            get
            {
                return (this.ViewState[this.ID + "_DesignCellCssClass"] != null) ? this.ViewState[this.ID + "_DesignCellCssClass"].ToString() : string.Empty;
            }
            set
            {
                this.ViewState[this.ID + "_DesignCellCssClass"] = value;
            }
        }

        /// <summary>
        /// One Unit per column; the count sets how many columns every row is padded or trimmed to.
        /// The first read with nothing stored seeds two 50% columns into view state, so this getter
        /// also writes state.
        /// </summary>
        public List<Unit> TableLayoutColumns
        {
            get
            {
                if (this.ViewState[this.ID + "_Columns"] == null)
                {
                    List<Unit> layoutColumns = new List<Unit>();
                    Unit columnTemplate = new Unit(50, UnitType.Percentage);
                    layoutColumns.Add(columnTemplate);
                    Unit columnTemplate2 = new Unit(50, UnitType.Percentage);
                    layoutColumns.Add(columnTemplate2);
                    this.ViewState[this.ID + "_Columns"] = layoutColumns;
                }
                return (List<Unit>)this.ViewState[this.ID + "_Columns"];
            }
            set { this.ViewState[this.ID + "_Columns"] = value; }
        }

        /// <summary>
        /// One string per row, each a semicolon-separated list of column spans. With the two
        /// default columns, the default gives one full-width cell, then two half-width cells, then
        /// another full-width cell.
        /// </summary>
        public List<string> TableLayoutRows
        {
            get
            {
                if (this.ViewState[this.ID + "_Rows"] == null)
                {
                    List<string> layoutRows = new List<string>();
                    layoutRows.Add("2");
                    layoutRows.Add("1;1");
                    layoutRows.Add("2");
                    this.ViewState[this.ID + "_Rows"] = layoutRows;
                }
                return (List<string>)this.ViewState[this.ID + "_Rows"];
            }
            set { this.ViewState[this.ID + "_Rows"] = value; }
        }

        public TableLayout()
        {

        }

        /// <summary>
        /// When binding, the source is stored in view state, and a later rebuild reads it back so
        /// the same items reappear. The source and its items must therefore be serializable, as
        /// TableLayoutDataItem is. Returns the number of items placed.
        /// </summary>
        protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
        {
            Controls.Clear();
            if (dataBinding)
                this.ViewState[this.ID + "_source"] = dataSource;
            else
                dataSource = (IEnumerable)this.ViewState[this.ID + "_source"];
      
            return (BindItems(dataSource, dataBinding));
        }

        /// <summary>
        /// Returns 0 and adds no controls when dataSource is null; setDataItem decides whether each
        /// created item is data-bound.
        /// </summary>
        private int BindItems(IEnumerable dataSource, bool setDataItem)
        {

            int count = 0;
            if (dataSource != null)
            {
                Table containerTable;
                containerTable = new Table();
                containerTable.ID = this.ID + "_Container";
                Controls.Add(containerTable);
                this.TableContainer = this.ClientID;

                containerTable.ApplyStyle(this.TableLayoutStyle);

                // First pass: rewrite each row spec so its spans add up exactly to the column
                // count.
                int rowsCount = TableLayoutRows.Count;
                List<string> rowCellsDescription = new List<string>();
                for (int i = 0; i < rowsCount; i++)
                {
                    string currentRowDesc = TableLayoutRows[i];
                    // Empty segments are dropped, so an empty row string ends up as one cell
                    // spanning all columns through the padding step below; a non-numeric segment
                    // makes int.Parse throw.
                    string[] rowCells = currentRowDesc.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    List<string> rowSpansNew = new List<string>();
                    int columnIndex = 0;
                    //Add items for existing colspans
                    for (int j = 0; j < rowCells.Length; j++)
                    {
                        int span = int.Parse(rowCells[j]);
                        //Adjust for colspans too large
                        if (columnIndex + span > TableLayoutColumns.Count)
                        {
                            // Trace with 3 columns and row "2;2": the first span takes columns 0
                            // and 1, the second is cut to 1 and the loop stops, giving "2;1"; any
                            // later segments are ignored.
                            span = TableLayoutColumns.Count - columnIndex;
                            //If nothing left, break out
                            if (span <= 0)
                            {
                                break;
                            }
                            else
                            {
                                rowSpansNew.Add(span.ToString());
                                columnIndex = columnIndex + span;
                                //Added "remaining" columns to last element of current row, so break out now.
                                break;
                            }
                        }
                        else
                        {
                            rowSpansNew.Add(rowCells[j]);
                            columnIndex = columnIndex + span;
                        }
                    }

                    //Add any remaining columns on to row
                    if (columnIndex < TableLayoutColumns.Count)
                    {
                        // Trace with 3 columns and row "1": one column is used, so a cell spanning
                        // the remaining 2 is appended, giving "1;2".
                        rowSpansNew.Add((TableLayoutColumns.Count - columnIndex).ToString());
                    }
                    rowCellsDescription.Add(string.Join(";", rowSpansNew.ToArray()));
                }

                // Second pass: one TableRow per normalized spec and one TableCell per span.
                for (int rowIndex = 0; rowIndex < rowsCount; rowIndex++)
                {
                    TableRow rowHeader = new TableRow();
                    string currentRowDesc = rowCellsDescription[rowIndex];
                    string[] rowCells = currentRowDesc.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    int columnIndex = 0;
                    for (int i = 0; i < rowCells.Length; i++)
                    {
                        TableCell cell = new TableCell();
                        if (TableLayoutMode == TableLayoutModeType.Designer)
                        {
                            if (!string.IsNullOrEmpty(this.DesignCellCssClass))
                                cell.CssClass = this.DesignCellCssClass;
                            cell.Text = "&nbsp;";
                        }
                        cell.ColumnSpan = int.Parse(rowCells[i]);

                        // Width is the sum of the spanned columns' Values, so two 50% columns give
                        // 100; if any spanned column is Unit.Empty, the cell gets no width at all.
                        double currentColumnWidth = 0;
                        bool calculateWidth = true;
                        for (int j = columnIndex; j < columnIndex + cell.ColumnSpan; j++)
                        {
                            Unit currentUnit = this.TableLayoutColumns[j];
                            if (currentUnit.IsEmpty)
                            {
                                calculateWidth = false;
                                break;
                            }
                            currentColumnWidth += this.TableLayoutColumns[j].Value;
                        }
                        columnIndex += cell.ColumnSpan;
                        if (calculateWidth)
                        {
                            Unit inColumnUnit = new Unit(currentColumnWidth, this.TableLayoutColumns[i].Type);
                            cell.Width = inColumnUnit;
                        }

                        if (TableLayoutCellPadding > 0)
                        {
                            cell.Style.Add("padding", string.Format("{0}px", TableLayoutCellPadding));
                        }

                        rowHeader.Cells.Add(cell);
                    }
                    containerTable.Rows.Add(rowHeader);
                }

                // Third pass: place the items. Each must expose Uid as a Guid and RowIndex,
                // CellIndex and ItemIndex as int, because the results are unboxed with exact
                // casts; Title is converted to string.
                IEnumerator enumerator = dataSource.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    Guid itemUid = (Guid)DataBinder.Eval(enumerator.Current, "Uid");
                    string itemTitle = Convert.ToString(DataBinder.Eval(enumerator.Current, "Title"));
                    int _rowIndex = (int)DataBinder.Eval(enumerator.Current, "RowIndex");
                    int _colIndex = (int)DataBinder.Eval(enumerator.Current, "CellIndex");
                    int _itemIndex = (int)DataBinder.Eval(enumerator.Current, "ItemIndex");
                    // RowIndex and CellIndex are 1-based, and CellIndex counts cells, not columns;
                    // items outside the built table are skipped and not counted.
                    if (_rowIndex > 0 && _colIndex > 0 && _rowIndex <= containerTable.Rows.Count && _colIndex <= containerTable.Rows[_rowIndex-1].Cells.Count)
                    {
                        TableCell container = containerTable.Rows[_rowIndex-1].Cells[_colIndex-1];
                        container.VerticalAlign = VerticalAlign.Top;
                        HtmlGenericControl divRow = new HtmlGenericControl("div");
                        // The div ID joins the table ID and the Uid without dashes, so duplicate
                        // Uids would give duplicate control IDs.
                        divRow.ID = string.Format("{0}_{1}", containerTable.ID, itemUid.ToString("N"));
                        // Keeps the divs in a cell sorted by itemIndex. With existing divs at 1
                        // and 3, a new item 2 counts past 1, stops at 3 and is inserted at
                        // position 1; an equal index goes after the existing ones.
                        int currentInsertIndex = 0;
                        foreach (Control ctrl in container.Controls)
                        {
                            if (ctrl is HtmlGenericControl)
                            {
                                if (!string.IsNullOrEmpty(((HtmlGenericControl)ctrl).Attributes["itemIndex"]))
                                {
                                    int currentIndex = int.Parse(((HtmlGenericControl)ctrl).Attributes["itemIndex"]);
                                    if (currentIndex > _itemIndex)
                                        break;
                                    currentInsertIndex++;
                                }
                            }
                        }
                        container.Controls.AddAt(currentInsertIndex, divRow);
                        divRow.Attributes.Add(TABLE_REFERENCE_ID, itemUid.ToString());
                        divRow.Attributes.Add(TABLE_REFERENCE_CLASSNAME, "TableLayout");
                        if (this.TableLayoutMode == TableLayoutModeType.Designer && !string.IsNullOrEmpty(this.DesignItemCssClass))
                            divRow.Attributes.Add("class", this.DesignItemCssClass);
                        
                        divRow.Attributes.Add("itemIndex", _itemIndex.ToString());

                        // count is the running number of placed items and becomes the
                        // TableLayoutItem's ItemIndex, separate from the data item's own
                        // ItemIndex.
                        CreateItem(count, itemUid, itemTitle, divRow, setDataItem, enumerator.Current);
                        ++count;
                    }
                }

                // In standard view a row stays visible only if at least one of its cells received
                // a control.
                if (this.TableLayoutMode == TableLayoutModeType.StandardView)
                {
                    foreach (TableRow row in containerTable.Rows)
                    {
                        int cellSummaryCount = 0;
                        foreach (TableCell cell in row.Cells)
                        {
                            cellSummaryCount = cellSummaryCount + cell.Controls.Count;
                        }
                        row.Visible = cellSummaryCount > 0;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Overridable factory so subclasses can supply a derived item type.
        /// </summary>
        protected virtual TableLayoutItem CreateItem(int itemIndex, Guid uid, string title)
        {
            return new TableLayoutItem(itemIndex, uid, title);
        }

        /// <summary>
        /// Order matters here. The template is instantiated before the item joins the cell, so its
        /// controls exist when ItemCreated fires. DataBind runs only after handlers have seen the
        /// item, and DataItem is then cleared, so it is available only during binding.
        /// </summary>
        private TableLayoutItem CreateItem(int itemIndex, Guid uid, string title, HtmlGenericControl container, bool setDataItem, object dataItem)
        {
            TableLayoutItem item = CreateItem(itemIndex, uid, title);
            TableLayoutItemEventArgs e = new TableLayoutItemEventArgs(item);
            InitializeItem(item);

            if (setDataItem)
                item.DataItem = dataItem;

            container.Controls.Add(item);

            OnItemCreated(e);

            if (setDataItem)
            {
                item.DataBind();
                item.DataItem = null;
            }
            return item;
        }

        /// <summary>
        /// With no template set, the empty default template is stored in ItemTemplate, so later
        /// items reuse it and get no child controls.
        /// </summary>
        protected virtual void InitializeItem(TableLayoutItem item)
        {
            if (ItemTemplate == null)
                ItemTemplate = new TableLayoutDefaultTemplate();

            if (itemTemplate != null)
                itemTemplate.InstantiateIn(item);
        }
    }
}
