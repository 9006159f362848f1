using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Web;
using System.Web.Configuration;
using System.Web.Caching;
using System.Web.SessionState;

using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.BusinessFoundation
{
    /// <summary>
    /// Represent a smart table
    /// </summary>
    public class SmartTableLayout : CompositeDataBoundControl
    {
        #region Constants

        /// <summary>
        /// Marks each item cell with its item Uid so client-side design script can find which item
        /// a cell holds.
        /// </summary>
        private const string UID_ATTRIBUTE = "mc_tableitem_uid";
        private const string ITEM_CLASS_ATTRIBUTE = "mc_tableitem_class";
        /// <summary>
        /// Put on the outer table with value "1" so that table itself is not treated as a
        /// selectable item.
        /// </summary>
        private const string NONE_SELECT_ATTRIBUTE = "mc_tableitem_noneselect";

        #endregion

        #region Event Handlers

        /// <summary>
        /// Takes only the event args, not the usual sender and args pair, so handlers must match
        /// this one-argument shape.
        /// </summary>
        public delegate void ItemCreatedEventHandler(SmartTableLayoutItemEventArgs e);
        public event ItemCreatedEventHandler ItemCreated;

        #endregion

        #region Attributes

        private TableStyle _TableLayoutLayoutStyle = new TableStyle();
        private TableLayoutModeType _TableLayoutModeType;
        private int _TableLayoutCellPadding;

        #endregion

        #region Properties

        #region ItemTemplate

        /// <summary>
        /// Represents the layout and any controls in an item in a SmartTableLayout.
        /// </summary>
        [
        Browsable(false),
        TemplateContainer(typeof(SmartTableLayoutItem)),
        DefaultValue((string)null),
        PersistenceMode(PersistenceMode.InnerProperty)
        ]
        public ITemplate ItemTemplate
        {
            get
            {
                return _ItemTemplate;
            }
            set
            {
                _ItemTemplate = value;
            }
        }
        private ITemplate _ItemTemplate;

        #endregion

        #region TableContainer

        /// <summary>
        /// Gets or sets the of the container of the current TABLE element.
        /// </summary>
        public string TableContainer
        {
            get
            {
                // The key is prefixed with the control ID, so two controls that share one
                // ViewState bag keep separate values.
                if (ViewState[this.ID + "_TableContainer"] != null)
                {
                    return ViewState[this.ID + "_TableContainer"].ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
            // CreateSmartTableLayout overwrites this with ClientID on every build, so a value set
            // from outside only lasts until the next render.
            set { ViewState[this.ID + "_TableContainer"] = value; }
        }

        #endregion

        #region TableLayoutCellPadding

        /// <summary>
        /// Gets or sets the space between the cells and the cell's content of the current TABLE element.
        /// </summary>
        public int TableLayoutCellPadding
        {
            get { return _TableLayoutCellPadding; }
            set { _TableLayoutCellPadding = value; }
        }

        #endregion

        #region TableLayoutStyle
        /// <summary>
        /// Gets a reference to the TableStyle object that represents the style of a table Web server control.
        /// </summary>
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [NotifyParentProperty(true)]
        public TableStyle TableLayoutStyle
        {
            get { return _TableLayoutLayoutStyle; }
            set { _TableLayoutLayoutStyle = value; }
        }

        #endregion

        #region DesignItemCssClass

        /// <summary>
        /// Css class for items in design mode
        /// </summary>
        public string DesignItemCssClass
        {
            get
            {
                // Try to retrive itemCssClass from local viewstate.
                if (ViewState[this.ID + "_DesignItemCssClass"] != null)
                {
                    return ViewState[this.ID + "_DesignItemCssClass"].ToString();
                }
                else
                {
                    return "";
                }
            }
            set
            {
                // Save the new value to local viewstate
                ViewState[this.ID + "_DesignItemCssClass"] = value;
            }
        }

        #endregion

        #region TableLayoutModeType

        /// <summary>
        /// Gets or sets the runtime rendering mode of the SmartTableLayout control.
        /// </summary>
        public TableLayoutModeType TableLayoutMode
        {
            get { return _TableLayoutModeType; }
            set { _TableLayoutModeType = value; }
        }

        #endregion

        #region SmartTableLayoutColumns

        /// <summary>
        /// Gets or sets the columns count of layout table.
        /// </summary>
        public List<Unit> SmartTableLayoutColumns
        {
            get
            {
                // When nothing is stored yet, this seeds two 50% columns and saves them, so a
                // fresh control is always two columns wide.
                if (ViewState[this.ID + "_Columns"] == null)
                {
                    List<Unit> columns = new List<Unit>();

                    Unit column = new Unit(50, UnitType.Percentage);
                    columns.Add(column);

                    column = new Unit(50, UnitType.Percentage);
                    columns.Add(column);

                    ViewState[this.ID + "_Columns"] = columns;
                }
                
                // The stored list itself is returned, so adding or removing entries changes the
                // column count that is saved in ViewState.
                return (List<Unit>)ViewState[this.ID + "_Columns"];
            }
            set { ViewState[this.ID + "_Columns"] = value; }
        }

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the SmartTableLayout.
        /// </summary>
        public SmartTableLayout() { }

        #endregion

        #region Event Invokers

        protected virtual void OnItemCreated(SmartTableLayoutItemEventArgs e)
        {
            if (ItemCreated != null)
            {
                ItemCreated(e);
            }
        }

        #endregion

        #region Overridden Methods

        #region CreateChildControls

        /// <summary>
        /// Create child controls.
        /// </summary>
        /// <param name="dataSource">An IEnumerable that contains a list of values used to populate the SmartTableLayout control.</param>
        /// <param name="dataBinding">A value that indicates whether the control is participated in data binding. Use true if data is being bound; otherwise, false.</param>
        /// <returns></returns>
        protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
        {
            // Clears first, because this runs both on data binding and when rebuilding from
            // ViewState on postback, and the old children would otherwise stay.
            Controls.Clear();

            // Stores the dataSource in viewstate.
            if (dataBinding)
            {
                // The whole data source is put in ViewState, so its items must be serializable, as
                // SmartTableLayoutDataItem is.
                ViewState[this.ID + "_source"] = dataSource;
            }
            else
            {
                // On postback the grid is rebuilt from the saved source; if nothing was saved it
                // stays null and no table is made.
                dataSource = (IEnumerable)ViewState[this.ID + "_source"];
            }

            return CreateSmartTableLayout(dataSource, dataBinding);
        }
        #endregion

        #endregion

        #region Protected Members

        /// <summary>
        /// Creates smart table layout.
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="dataBinding"></param>
        /// <returns></returns>
        private int CreateSmartTableLayout(IEnumerable dataSource, bool dataBinding)
        {
            // A null source renders nothing and reports zero items.
            if (dataSource != null)
            {
                Table tblContainer = new Table();
                tblContainer.ID = this.ID + "_Container";
                tblContainer.Attributes.Add(NONE_SELECT_ATTRIBUTE, "1");
                
                Controls.Add(tblContainer);

                this.TableContainer = this.ClientID;

                tblContainer.ApplyStyle(TableLayoutStyle);

                tblContainer.CellPadding = this.TableLayoutCellPadding;
                tblContainer.Style.Add(HtmlTextWriterStyle.BorderCollapse, "collapse");

                // The row count is the lowest bottom edge over all items, so trailing empty rows
                // are never drawn.
                int rowCounts = GetRowsCount(dataSource);
                
                // At least 1 row in design mode
                if (TableLayoutMode == TableLayoutModeType.Designer && rowCounts == 0)
                {
                    // An empty designer grid still gets one row of blank cells so the user has
                    // somewhere to drop the first item.
                    rowCounts++;
                }

                // Build the layout table
                TableRow tableRow;

                for (int i = 0; i < rowCounts; i++)
                {
                    tableRow = new TableRow();

                    // Every row first gets a full set of cells, one per column; spanned cells are
                    // hidden later rather than left out, so Cells[n] always means column n+1.
                    for (int j = 0; j < this.SmartTableLayoutColumns.Count; j++)
                    {
                        TableCell tableCell = new TableCell();

                        if (TableLayoutMode == TableLayoutModeType.Designer)
                        {
                            if (!String.IsNullOrEmpty(DesignItemCssClass))
                            {
                                tableCell.CssClass = DesignItemCssClass;
                            }

                            // A non-breaking space keeps empty design cells from collapsing to
                            // zero height.
                            tableCell.Text = "&nbsp;";
                        }
                        
                        if (!SmartTableLayoutColumns[j].IsEmpty)
                        {
                            tableCell.Width = SmartTableLayoutColumns[j];
                        }

                        if (TableLayoutCellPadding > 0)
                        {
                            tableCell.Style.Add("padding", String.Format("{0}px", TableLayoutCellPadding));
                        }

                        tableRow.Cells.Add(tableCell);
                    }

                    tblContainer.Rows.Add(tableRow);

                }

                // cells matrix
                Guid[,] occupied = new Guid[rowCounts, this.SmartTableLayoutColumns.Count];

                IEnumerator enumerator = dataSource.GetEnumerator();

                int index = 0;

                while (enumerator.MoveNext())
                {
                    // Items are read through DataBinder by property name, so any object with Uid,
                    // Title, RowIndex, ItemIndex, RowSpan and ColSpan can be bound.
                    Guid uid = (Guid)DataBinder.Eval(enumerator.Current, "Uid");
                    // A null Title makes ToString throw here.
                    string title = DataBinder.Eval(enumerator.Current, "Title").ToString();

                    int rowIndex = (int)DataBinder.Eval(enumerator.Current, "RowIndex");
                    int itemIndex = (int)DataBinder.Eval(enumerator.Current, "ItemIndex");
                    int rowSpan = (int)DataBinder.Eval(enumerator.Current, "RowSpan");
                    int colSpan = (int)DataBinder.Eval(enumerator.Current, "ColSpan");

                    // check duplicate
                    bool duplicate = true;

                    // RowIndex and ItemIndex are 1-based, so index 1 maps to array slot 0. An item
                    // reaching past rowCounts or past the column count throws
                    // IndexOutOfRangeException.
                    for (int i = rowIndex; i < rowIndex + rowSpan; i++)
                    {
                        for (int j = itemIndex; j < itemIndex + colSpan; j++)
                        {
                            if (occupied[i - 1, j - 1] != Guid.Empty)
                            {
                                duplicate = false;
                            }
                        }
                    }

                    if (!duplicate)
                    {
                        // An item that overlaps an earlier one is left out; the items after it
                        // are still placed.
                        continue;
                    }

                    for (int i = rowIndex; i < rowIndex + rowSpan; i++)
                    {
                        for (int j = itemIndex; j < itemIndex + colSpan; j++)
                        {
                            occupied[i - 1, j - 1] = uid;
                        }
                    }

                    // The item goes in the cell at its top-left corner; the cells it spans are
                    // hidden below.
                    TableCell tableCell = tblContainer.Rows[rowIndex - 1].Cells[itemIndex - 1];

                    if (rowSpan > 1)
                    {
                        tableCell.VerticalAlign = VerticalAlign.Top;
                    }

                    // hide cells
                    if (colSpan > 1 || rowSpan > 1)
                    {
                        // Hides the inner cells that are below and to the right of the anchor. The
                        // anchor's own row and column are hidden by the two merge blocks that
                        // follow.
                        for (int i = 1; i < rowSpan; i++)
                        {
                            for (int j = 1; j < colSpan; j++)
                            {
                                tblContainer.Rows[rowIndex - 1 + i].Cells[itemIndex - 1 + j].Visible = false;
                            }
                        }
                    }

                    // Horizon merge
                    if (colSpan > 1)
                    {
                        tableCell.ColumnSpan = colSpan;

                        for (int i = 1; i < colSpan; i++)
                        {
                            tblContainer.Rows[rowIndex - 1].Cells[itemIndex - 1 + i].Visible = false;
                        }
                    }

                    // Vertical merge
                    if (rowSpan > 1)
                    {
                        tableCell.RowSpan = rowSpan;

                        for (int i = 1; i < rowSpan; i++)
                        {
                            tblContainer.Rows[rowIndex - 1 + i].Cells[itemIndex - 1].Visible = false;
                        }
                    }

                    // Set UID and class attributes
                    tableCell.Attributes.Add(UID_ATTRIBUTE, uid.ToString());
                    tableCell.Attributes.Add(ITEM_CLASS_ATTRIBUTE, "SmartTableLayout");

                    // If ID auto generation enabled, control must be created with different
                    // ID each time for proper operation.
                    tableCell.ID = String.Format("{0}_{1}", tblContainer.ID, uid.ToString("N"));

                    // Index counts placed items in order, and that count becomes the return value.
                    CreateItem(index, uid, title, tableCell, dataBinding, enumerator.Current);

                    index++;
                }

                return index;
            }

            return 0;
        }

        /// <summary>
        /// Create a tablelayout item.
        /// </summary>
        /// <param name="itemIndex"></param>
        /// <param name="uid"></param>
        /// <param name="title"></param>
        /// <param name="itemContainer"></param>
        /// <param name="dataBinding"></param>
        /// <param name="dataItem"></param>
        /// <returns></returns>
        private SmartTableLayoutItem CreateItem(int itemIndex, Guid uid, string title, TableCell itemContainer, bool dataBinding, object dataItem)
        {
            // The overridable factory is called first so a subclass can supply its own item type.
            SmartTableLayoutItem item = CreateItem(itemIndex, uid, title);

            SmartTableLayoutItemEventArgs sstlItemEvent = new SmartTableLayoutItemEventArgs(item);

            // The template is filled in before the item joins the control tree and before
            // ItemCreated fires, so handlers can see the template's controls.
            this.InitializeItem(item);

            if (dataBinding)
            {
                item.DataItem = dataItem;
            }

            // The item is added before DataBind, so child controls have joined the page and naming
            // container when their binding expressions run.
            itemContainer.Controls.Add(item);

            this.OnItemCreated(sstlItemEvent);

            if (dataBinding)
            {
                item.DataBind();
                // clear the DataItem property after binding complete
                item.DataItem = null;
            }

            return item;
        }

        /// <summary>
        /// Implements the item creation behavior for inheriting types. Called by CreateItem
        /// method.
        /// </summary>
        /// <param name="itemIndex">The index of this item.</param>
        /// <param name="uid">The unique identifier of the item (specified in the DataSource)</param>
        /// <param name="title">The title of the item.</param>
        /// <returns></returns>
        protected virtual SmartTableLayoutItem CreateItem(int itemIndex, Guid uid, string title)
        {
            return new SmartTableLayoutItem(itemIndex, uid, title);
        }

        /// <summary>
        /// Initializes a SmartTableLayoutItem.
        /// </summary>
        /// <param name="item"></param>
        protected virtual void InitializeItem(SmartTableLayoutItem item)
        {
            if (this.ItemTemplate == null)
            {
                // Falls back to a default template, which is then kept for every later item as
                // well.
                this.ItemTemplate = new TableLayoutDefaultTemplate();
            }

            if (_ItemTemplate != null)
            {
                _ItemTemplate.InstantiateIn(item);
            }
        }

        /// <summary>
        /// Items that are null are skipped here, but the build loop does not skip them. Example: an
        /// item at RowIndex 3 with RowSpan 2 ends on row 4, so the count is 4.
        /// </summary>
        private static int GetRowsCount(IEnumerable dataSource)
        {
            int count = 0;

            IEnumerator enumerator = dataSource.GetEnumerator();

            while (enumerator.MoveNext())
            {
                if (enumerator.Current != null)
                {
                    int rowIndex = (int)DataBinder.Eval(enumerator.Current, "RowIndex");
                    int rowSpan = (int)DataBinder.Eval(enumerator.Current, "RowSpan");

                    if (rowIndex + rowSpan - 1 > count)
                    {
                        count = rowIndex + rowSpan - 1;
                    }
                }
            }

            return count;
        }
        #endregion
    }
}
