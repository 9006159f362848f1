/*
 * Edits an in-memory form layout held in a FormDocument. The layout is a table of rows and cells,
 * each cell holds an ordered list of sections, and sections whose control has the smart table
 * layout type hold FormItems placed on a 1-based row and column grid. Lookups walk the FTable
 * rows, cells, sections and items, and match GUIDs against the stored 32-digit "N" Uid strings.
 * Section add, remove and move helpers renumber ItemIndex within one cell and insert at ItemIndex
 * - 1, so ItemIndex equals list position only when the indexes start as 1..n. Grid helpers rebuild
 * a Guid occupancy matrix from Columns and the item spans, decide a move or span change from it,
 * and after moves and item removal delete fully empty rows. The document given to the constructor
 * is the only state and is changed in place, while static factories build detached sections and
 * items with fresh GUIDs and a label for the current UI culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Threading;

namespace Prirador.BusinessFoundation.MetaForm
{
    public class BaseFormController
    {
        /// <summary>
        /// Control type string that marks a section as a grid of FormItems. Every item lookup, add,
        /// move and compaction step looks only inside sections whose Control.Type equals it exactly
        /// (string.Equals is ordinal and case-sensitive).
        /// </summary>
        public const string SmartTableLayoutType = "SmartTableLayout";

        /// <summary>
        /// Backing field for FDocument and the only state the controller keeps. The attribute marks
        /// it non-CLS-compliant, since a visible identifier starting with an underscore falls
        /// outside the CLS naming rules.
        /// </summary>
        [CLSCompliant(false)]
        protected FormDocument _fDocument;
        /// <summary>
        /// Can be replaced after construction. Later calls then work on the new document, because
        /// nothing from the old one is cached.
        /// </summary>
        public FormDocument FDocument
        {
            get { return _fDocument; }
            set { _fDocument = value; }
        }

        /// <summary>
        /// Read on every call rather than stored. A null document or FormTable therefore makes any
        /// helper throw NullReferenceException as soon as it starts walking the rows.
        /// </summary>
        public FormTable FTable { get { return _fDocument.FormTable; } }

        /// <summary>
        /// Protected, so only derived controllers create one. The document is kept by reference and
        /// edited in place by the mutating helpers.
        /// </summary>
        protected BaseFormController(FormDocument doc)
        {
            _fDocument = doc;
        }
        
        #region Internal Helper Methods
        /// <summary>
        /// Walks rows, cells and sections in order and returns the first section whose Uid string
        /// equals the GUID's "N" form: 32 lower-case hex digits with no hyphens or braces. The
        /// comparison is ordinal and case-sensitive, so a Uid stored with hyphens or upper-case
        /// letters never matches. Returns null when nothing matches.
        /// </summary>
        public FormSection GetSectionByUid(Guid uid)
        {
            FormSection section = null;
            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection sec in cell.Sections)
                    {
                        if (sec.Uid.Equals(uid.ToString("N")))
                        {
                            return sec;
                        }
                    }
                }
            }

            return section;
        }

        /// <summary>
        /// Same walk as GetSectionByUid, one level deeper. Only sections whose control is the smart
        /// table layout are searched, and the first FormItem whose Uid matches the "N" form is
        /// returned, or null. The move helpers use it to turn a GUID read from the occupancy grid
        /// back into its item.
        /// </summary>
        public FormItem GetSTLItemByUid(Guid uid)
        {
            FormItem stlItem = null;
            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection sec in cell.Sections)
                    {
                        if (sec.Control != null && sec.Control.Type.Equals(SmartTableLayoutType))
                        {
                            foreach (FormItem item in sec.Control.Items)
                            {
                                if (item.Uid.Equals(uid.ToString("N")))
                                {
                                    return item;
                                }
                            }
                        }
                    }
                }
            }

            return stlItem;
        }

        /// <summary>
        /// Variant that also reports the containing section through itemSection. Both results stay
        /// null when nothing matches, which AddFormItem uses to tell that the GUID named neither a
        /// section nor an item.
        /// </summary>
        protected FormItem GetSTLItemByUid(Guid uid, out FormSection itemSection)
        {
            FormItem stlItem = null;
            itemSection = null;
            
            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection sec in cell.Sections)
                    {
                        if (sec.Control != null && sec.Control.Type.Equals(SmartTableLayoutType))
                        {
                            foreach (FormItem item in sec.Control.Items)
                            {
                                if (item.Uid.Equals(uid.ToString("N")))
                                {
                                    itemSection = sec;
                                    return item;
                                }
                            }
                        }
                    }
                }
            }

            return stlItem;
        }

        /// <summary>
        /// Flattens the outer table into one entry per section, with 1-based row and cell
        /// positions. cellIndex advances for every cell, even one with no sections, so an empty
        /// cell leaves a gap: a row with cells [A], [], [B] yields entries at cell indexes 1 and 3.
        /// </summary>
        public List<TableLayoutDataItem> GetTableLayoutDataSource()
        {
            List<TableLayoutDataItem> dataSourceList = new List<TableLayoutDataItem>();
            Int32 rowIndex = 1;
            foreach (FormRow row in FTable.Rows)
            {
                Int32 cellIndex = 1;
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection sec in cell.Sections)
                    {
                        TableLayoutDataItem dataItem = new TableLayoutDataItem();
                        dataItem.RowIndex = rowIndex;
                        dataItem.CellIndex = cellIndex;
                        dataItem.ItemIndex = sec.ItemIndex;
                        // Parses the stored string back into a Guid. A Uid that is not a valid
                        // GUID string makes the constructor throw FormatException, and the whole
                        // list is lost.
                        dataItem.Uid = new Guid(sec.Uid);
                        // The title comes from the first label whatever its culture. It stays at
                        // its default when ShowLabel is false or there are no labels.
                        if (sec.ShowLabel && sec.Labels.Count > 0)
                        {
                            dataItem.Title = sec.Labels[0].Title;
                        }
                        dataSourceList.Add(dataItem);
                    }
                    cellIndex++;
                }
                rowIndex++;
            }
            return dataSourceList;
        }

        /// <summary>
        /// Lists the grid items of one section in their stored order. secUid must name a section
        /// whose Control is set; otherwise section or section.Control is null and the loop throws
        /// NullReferenceException. The item's column number is copied into ItemIndex.
        /// </summary>
        public List<SmartTableLayoutDataItem> GetSmartTableLayoutDataSource(Guid secUid)
        {
            List<SmartTableLayoutDataItem> dataSourceList = new List<SmartTableLayoutDataItem>();
            
            FormSection section = GetSectionByUid(secUid);

            foreach (FormItem item in section.Control.Items)
            {
                SmartTableLayoutDataItem dataItem = new SmartTableLayoutDataItem();
                dataItem.RowIndex = item.RowIndex;
                dataItem.ItemIndex = item.CellIndex;
                dataItem.RowSpan = item.RowSpan;
                dataItem.ColSpan = item.ColSpan;
                dataItem.Uid = new Guid(item.Uid);
                if (item.ShowLabel && item.Labels.Count > 0)
                {
                    dataItem.Title = item.Labels[0].Title;
                }
                
                dataSourceList.Add(dataItem);
            }
            return dataSourceList;
        }

        /// <summary>
        /// Finds the smart-table-layout section holding fItem by reference identity, not by Uid.
        /// The scan continues after a hit, so if the same instance sat in two sections the last one
        /// wins. Returns null when the item is in none.
        /// </summary>
        public FormSection GetSectionForFormItem(FormItem fItem)
        {
            FormSection secItem = null;
            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection sec in cell.Sections)
                    {
                        if (sec.Control != null && sec.Control.Type.Equals(SmartTableLayoutType))
                        {
                            foreach (FormItem item in sec.Control.Items)
                            {
                                if (item == fItem)
                                {
                                    secItem = sec;
                                }
                            }
                        }
                    }
                }
            }
            return secItem;
        }

        /// <summary>
        /// Returns how tall fItem's RowSpan may grow: its current span, plus the consecutive rows
        /// directly below it that are free across all of its columns, plus two more when that free
        /// run reaches the bottom row or the item already ends there. The item must belong to a
        /// smart-table-layout section, otherwise secItem is null and the next line throws.
        /// </summary>
        public Int32 GetMaxRowSpan(FormItem fItem)
        {
            FormSection secItem = GetSectionForFormItem(fItem);
            FormControl ctrl = secItem.Control;
            Int32 yMax = 0;
            // The column count starts as the number of non-empty ';'-separated entries in Columns,
            // so "a;b" and "a;;b;" both give 2. It grows if any item's CellIndex + ColSpan - 1
            // reaches further right. yMax is the lowest row any item covers.
            Int32 xMax = ctrl.Columns.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Length;

            foreach (FormItem item in ctrl.Items)
            {
                if ((item.RowIndex + item.RowSpan - 1) > yMax)
                {
                    yMax = item.RowIndex + item.RowSpan - 1;
                }
                if ((item.CellIndex + item.ColSpan - 1) > xMax)
                {
                    xMax = item.CellIndex + item.ColSpan - 1;
                }
            }

            // Occupancy grid indexed [row - 1, col - 1]. Each cell holds the GUID of the item
            // covering it, and uncovered cells stay Guid.Empty. Items need 1-based indexes and
            // spans of at least 1, or the writes fall outside the array. The same grid is rebuilt
            // in CanChangeColspan, RemoveEmptyStringsFromSmartTableLayout and MoveFormItem.
            Guid[,] matrix = new Guid[yMax, xMax];
            foreach (FormItem item in ctrl.Items)
            {
                for (Int32 y = item.RowIndex; y < (item.RowIndex + item.RowSpan); y++)
                {
                    for (Int32 x = item.CellIndex; x < (item.CellIndex + item.ColSpan); x++)
                    {
                        matrix[y - 1, x - 1] = new Guid(item.Uid);
                    }
                }
            }


            Int32 hSpan = fItem.RowSpan;

            // Walks the rows below the item. An occupied cell in the item's columns ends the walk
            // by setting y to yMax, so the loop's y++ exits; a row counts as free only once its
            // last column has been checked. Example: item at row 1, 1x1, with yMax 3 and rows 2
            // and 3 free in its column gives 2 at row 2, then 3 at row 3 and, because that is the
            // last row, 5.
            if (yMax >= fItem.RowIndex + fItem.RowSpan)
            {
                for (Int32 y = fItem.RowIndex + fItem.RowSpan; y <= yMax; y++)
                {
                    for (Int32 x = fItem.CellIndex; x < (fItem.CellIndex + fItem.ColSpan); x++)
                    {
                        if (matrix[y - 1, x - 1] != Guid.Empty)
                        {
                            y = yMax;
                            break;
                        }
                        else
                        {
                            if (x == (fItem.CellIndex + fItem.ColSpan - 1))
                            {
                                hSpan += 1;
                                if (y == yMax)
                                {
                                    hSpan += 2;
                                }
                            }
                        }
                    }
                };
            }
            else
            {
                // The item already ends on the bottom row, so only the two extra rows are added: a
                // span of 2 yields 4.
                hSpan += 2;
            }

            return hSpan;
        }

        /// <summary>
        /// Decides whether fItem's ColSpan can be toggled in a two-column grid. Returns true when
        /// the item is single-width in column 1 and column 2 is free across all its rows (it can
        /// widen), or when its ColSpan is 2 (it can narrow). Every other case returns false,
        /// including a single-column grid and a single-width item starting in column 2.
        /// </summary>
        public Boolean CanChangeColspan(FormItem fItem)
        {
            FormSection secItem = GetSectionForFormItem(fItem);
            FormControl ctrl = secItem.Control;
            Int32 yMax = 0;
            Int32 xMax = ctrl.Columns.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Length;

            foreach (FormItem item in ctrl.Items)
            {
                if ((item.RowIndex + item.RowSpan - 1) > yMax)
                {
                    yMax = item.RowIndex + item.RowSpan - 1;
                }
                if ((item.CellIndex + item.ColSpan - 1) > xMax)
                {
                    xMax = item.CellIndex + item.ColSpan - 1;
                }
            }

            Guid[,] matrix = new Guid[yMax, xMax];
            foreach (FormItem item in ctrl.Items)
            {
                for (Int32 y = item.RowIndex; y < (item.RowIndex + item.RowSpan); y++)
                {
                    for (Int32 x = item.CellIndex; x < (item.CellIndex + item.ColSpan); x++)
                    {
                        matrix[y - 1, x - 1] = new Guid(item.Uid);
                    }
                }
            }

            Boolean resVal = true;

            // With one column there is nowhere to widen into. Otherwise column 2 (array index 1)
            // is checked over every row the item covers, and one occupied cell blocks widening.
            // Example: an item on rows 2-3 of column 1, with column 2 free at row 2 but holding
            // another item at row 3, gives false.
            if (xMax == 1)
            {
                resVal = false;
            }
            else
            {
                for (Int32 y = fItem.RowIndex; y < (fItem.RowIndex + fItem.RowSpan); y++)
                {
                    if (matrix[y - 1, 1] != Guid.Empty)
                    {
                        resVal = false;
                        break;
                    }
                };
            }

            // isMerged ends false only in the two permitted cases, and the method returns its
            // negation.
            Boolean isMerged = true;
            if ((fItem.CellIndex == 1) && (fItem.ColSpan == 1) && resVal)
            {
                isMerged = false;
            }
            else if (fItem.ColSpan == 2)
            {
                isMerged = false;
            }

            return !isMerged;
        }
        #endregion

        #region Add Section Helper Methods
        /// <summary>
        /// Adds to the first cell of the first row only, because the inner loop returns on its
        /// first pass. The new ItemIndex is one above the cell's highest index, and the scan starts
        /// from 0. For example, an empty cell gives the new section
        /// ItemIndex 1.
        /// </summary>
        public void AddSection(FormSection sec)
        {
            // Despite the loops, at most one cell is touched: the first cell of the first row that
            // has any cells. With no rows, or no cells anywhere, the section is not added and its
            // ItemIndex is left as it was.
            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    Int32 index = 0;
                    foreach (FormSection fmSec in cell.Sections)
                    {
                        if (fmSec.ItemIndex > index)
                        {
                            index = fmSec.ItemIndex;
                        }
                    }
                    sec.ItemIndex = index + 1;
                    cell.Sections.Add(sec);
                    return;
                }
            }
        }

        /// <summary>
        /// Adds to the first cell, in row-then-cell order, whose Name equals cellName (ordinal,
        /// case-sensitive). An unknown name adds nothing and leaves ItemIndex unchanged.
        /// </summary>
        public void AddSection(FormSection sec, String cellName)
        {
            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    if (cell.Name.Equals(cellName))
                    {
                        AddSection(sec, cell);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Appends to the end of the list with ItemIndex = max + 1, at least 1. The list position
        /// and ItemIndex therefore agree only when the existing indexes are 1..n.
        /// </summary>
        protected void AddSection(FormSection sec, FormCell itemCell)
        {
            Int32 index = 0;
            foreach (FormSection fmSec in itemCell.Sections)
            {
                if (fmSec.ItemIndex > index)
                {
                    index = fmSec.ItemIndex;
                }
            }
            sec.ItemIndex = index + 1;
            itemCell.Sections.Add(sec);
        }

        /// <summary>
        /// Finds itemBefore's cell by reference, frees its ItemIndex by bumping every section at or
        /// after it, and inserts sec there at list position ItemIndex - 1. Example: indexes 1,2,3
        /// with an insert before 2 make the old 2 and 3 into 3 and 4, and sec gets 2 at list
        /// position 1. If no cell holds itemBefore, nothing changes.
        /// </summary>
        protected void AddSectionBefore(FormSection sec, FormSection itemBefore)
        {
            FormCell parentCell = null;
            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection fmSec in cell.Sections)
                    {
                        if (fmSec == itemBefore)
                        {
                            parentCell = cell;
                        }
                    }
                }
            }
            if (parentCell != null)
            {
                Int32 itemIndex = itemBefore.ItemIndex;
                foreach (FormSection fmSec in parentCell.Sections)
                {
                    if (fmSec.ItemIndex >= itemIndex)
                    {
                        fmSec.ItemIndex = fmSec.ItemIndex + 1;
                    }
                }

                sec.ItemIndex = itemIndex;
                parentCell.Sections.Insert(sec.ItemIndex - 1, sec);
            }
        }

        /// <summary>
        /// A uid that matches no section passes null on. The protected overload acts only when it
        /// finds a cell whose section list holds that exact reference.
        /// </summary>
        public void AddSectionBefore(FormSection sec, Guid itemUid)
        {
            FormSection itemBefore = GetSectionByUid(itemUid);
            AddSectionBefore(sec, itemBefore);
        }

        /// <summary>
        /// Same renumbering as AddSectionBefore, one slot later: the new section takes the matched
        /// section's ItemIndex + 1. Example: indexes 1,2,3 with an add after 2 turn the old 3 into
        /// 4, and sec gets 3 at list position 2. The scan continues after a hit, so with duplicate
        /// Uids the last match is used; with none, nothing changes.
        /// </summary>
        public void AddSectionAfter(FormSection sec, Guid itemUid)
        {
            FormCell parentCell = null;
            FormSection itemBefore = null;
            
            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection fmSec in cell.Sections)
                    {
                        if (fmSec.Uid.Equals(itemUid.ToString("N")))
                        {
                            parentCell = cell;
                            itemBefore = fmSec;
                        }
                    }
                }
            }

            if (parentCell != null && itemBefore != null)
            {
                Int32 itemIndex = itemBefore.ItemIndex + 1;
                foreach (FormSection fmSec in parentCell.Sections)
                {
                    if (fmSec.ItemIndex >= itemIndex)
                    {
                        fmSec.ItemIndex = fmSec.ItemIndex + 1;
                    }
                }

                sec.ItemIndex = itemIndex;
                parentCell.Sections.Insert(sec.ItemIndex - 1, sec);
            }
        }
        #endregion

        #region Remove Section Helper Methods
        /// <summary>
        /// Closes the ItemIndex gap before removing: sections after the removed one drop by one, so
        /// 1,2,3 with 2 removed becomes 1,2. The renumbering loop ends before Remove runs, so the
        /// list is not modified while it is being enumerated. With duplicate Uids the last match is
        /// removed; an unknown uid does nothing.
        /// </summary>
        public void RemoveSection(Guid itemUid)
        {
            FormCell parentCell = null;
            FormSection parentSec = null;

            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection fmSec in cell.Sections)
                    {
                        if (fmSec.Uid.Equals(itemUid.ToString("N")))
                        {
                            parentCell = cell;
                            parentSec = fmSec;
                        }
                    }
                }
            }

            if (parentCell != null && parentSec != null)
            {
                foreach (FormSection fmSec in parentCell.Sections)
                {
                    if (fmSec.ItemIndex > parentSec.ItemIndex)
                    {
                        fmSec.ItemIndex = fmSec.ItemIndex - 1;
                    }
                }

                parentCell.Sections.Remove(parentSec);
            }

        }

        /// <summary>
        /// Same as the GUID overload, but finds the section by reference. MoveSectionToCell and
        /// MoveSection call it before re-adding the section elsewhere. The section keeps its old
        /// ItemIndex, which the next add overwrites.
        /// </summary>
        protected void RemoveSection(FormSection itemSection)
        {
            FormCell parentCell = null;

            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection fmSec in cell.Sections)
                    {
                        if (fmSec == itemSection)
                        {
                            parentCell = cell;
                        }
                    }
                }
            }

            if (parentCell != null)
            {
                foreach (FormSection fmSec in parentCell.Sections)
                {
                    if (fmSec.ItemIndex > itemSection.ItemIndex)
                    {
                        fmSec.ItemIndex = fmSec.ItemIndex - 1;
                    }
                }

                parentCell.Sections.Remove(itemSection);
            }
        }
        #endregion

        #region Move Section Helper Methods
        /// <summary>
        /// Order matters: removing first renumbers the old cell, then AddSection appends to newCell
        /// with that cell's highest ItemIndex + 1. If newCell is the section's current cell, the
        /// section ends up last in that cell.
        /// </summary>
        protected void MoveSectionToCell(FormSection itemSection, FormCell newCell)
        {
            RemoveSection(itemSection);
            AddSection(itemSection, newCell);
        }

        /// <summary>
        /// Finds the section by its "N" Uid (last match wins) and moves it one step. direction must
        /// be exactly "right", "left", "down" or "up". Any other string, an unknown uid, or a move
        /// past the table's edge leaves the layout unchanged.
        /// </summary>
        protected void MoveSection(Guid itemUid, string direction)
        {
            FormRow parentRow = null;
            FormCell parentCell = null;
            FormSection itemSection = null;

            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection fmSec in cell.Sections)
                    {
                        if (fmSec.Uid.Equals(itemUid.ToString("N")))
                        {
                            itemSection = fmSec;
                            parentCell = cell;
                            parentRow = row;
                        }
                    }
                }
            }
            if (parentRow != null && parentCell != null && itemSection != null)
            {
                switch (direction)
                { 
                    case "right":
                        // Moves the section to the next cell in the same row, appended at the end.
                        // In the last cell of the row nothing happens.
                        if (parentRow.Cells.IndexOf(parentCell) < (parentRow.Cells.Count - 1))
                        {
                            FormCell nextCell = parentRow.Cells[parentRow.Cells.IndexOf(parentCell) + 1];
                            MoveSectionToCell(itemSection, nextCell);
                        }
                        break;
                    case "left":
                        // Mirror of "right": the section goes to the previous cell, and nothing
                        // happens in the first cell.
                        if (parentRow.Cells.IndexOf(parentCell) > 0)
                        {
                            FormCell nextCell = parentRow.Cells[parentRow.Cells.IndexOf(parentCell) - 1];
                            MoveSectionToCell(itemSection, nextCell);
                        }
                        break;
                    case "down":
                        // Inside the cell, the section swaps ItemIndex values with the next
                        // section in list order and is reinserted at the new index - 1, which
                        // assumes indexes match list positions. Example: [A1, B2, C3] moving A
                        // down gives B index 1 and A index 2; removing A leaves [B, C], and
                        // inserting at 1 gives [B, A, C].
                        if (parentCell.Sections.IndexOf(itemSection) < (parentCell.Sections.Count - 1))
                        {
                            FormSection nextSection = parentCell.Sections[parentCell.Sections.IndexOf(itemSection) + 1];
                            
                            Int32 currIndex = nextSection.ItemIndex;
                            nextSection.ItemIndex = itemSection.ItemIndex;
                            itemSection.ItemIndex = currIndex;
                            
                            parentCell.Sections.Remove(itemSection);
                            parentCell.Sections.Insert(currIndex - 1, itemSection);
                        }
                        else
                        {
                            // The last section of a cell goes to the first cell of the next row,
                            // whatever cell it came from. It is placed before that cell's first
                            // listed section, so it ends up on top; an empty target cell simply
                            // receives it. In the last row nothing happens.
                            if (FTable.Rows.IndexOf(parentRow) < (FTable.Rows.Count - 1))
                            {
                                FormRow nextRow = FTable.Rows[FTable.Rows.IndexOf(parentRow) + 1];
                                if (nextRow.Cells != null && nextRow.Cells.Count > 0)
                                {
                                    FormCell newCell = nextRow.Cells[0];
                                    RemoveSection(itemSection);
                                    if (newCell.Sections != null && newCell.Sections.Count > 0)
                                    {
                                        AddSectionBefore(itemSection, newCell.Sections[0]);
                                    }
                                    else
                                    {
                                        AddSection(itemSection, newCell);
                                    }
                                }
                            }
                        }
                        break;
                    case "up":
                        // Mirror of the downward swap, using the previous section in list order.
                        if (parentCell.Sections.IndexOf(itemSection) > 0)
                        {
                            FormSection prevSection = parentCell.Sections[parentCell.Sections.IndexOf(itemSection) - 1];

                            Int32 currIndex = prevSection.ItemIndex;
                            prevSection.ItemIndex = itemSection.ItemIndex;
                            itemSection.ItemIndex = currIndex;
                            
                            parentCell.Sections.Remove(itemSection);
                            parentCell.Sections.Insert(currIndex - 1, itemSection);
                        }
                        else
                        {
                            // The first section of a cell goes to the first cell of the previous
                            // row and is appended there, so it lands at the bottom of that cell.
                            if (FTable.Rows.IndexOf(parentRow) > 0)
                            {
                                FormRow prevRow = FTable.Rows[FTable.Rows.IndexOf(parentRow) - 1];
                                if (prevRow.Cells != null && prevRow.Cells.Count > 0)
                                {
                                    FormCell newCell = prevRow.Cells[0];
                                    RemoveSection(itemSection);
                                    AddSection(itemSection, newCell);
                                }
                            }
                        }
                        break;
                }

            }
        }

        /// <summary>
        /// These four wrappers only supply the direction string that MoveSection switches on.
        /// </summary>
        public void MoveSectionLeft(Guid itemUid)
        {
            MoveSection(itemUid, "left");
        }

        public void MoveSectionRight(Guid itemUid)
        {
            MoveSection(itemUid, "right");
        }

        public void MoveSectionUp(Guid itemUid)
        {
            MoveSection(itemUid, "up");
        }

        public void MoveSectionDown(Guid itemUid)
        {
            MoveSection(itemUid, "down");
        }
        #endregion

        #region Add FormItem Helper Methods
        /// <summary>
        /// sectionUid may name either a section or a grid item. A section match adds the item
        /// directly; an item match uses that item's section, so adding "at" an item still appends
        /// at the bottom of its grid. Returns false when the uid matches neither, or when the
        /// matched section is not a smart table layout.
        /// </summary>
        public Boolean AddFormItem(FormItem fItem, Guid sectionUid)
        {
            Boolean retVal = false;

            FormSection parentSec = GetSectionByUid(sectionUid);
            if (parentSec != null)
            {
                retVal = AddFormItem(fItem, parentSec);
            }
            else
            {
                // add to smart layout column
                FormItem parentItem = GetSTLItemByUid(sectionUid, out parentSec);
                if (parentItem != null && parentSec != null)
                {
                    retVal = AddFormItem(fItem, parentSec);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Places fItem in column 1 on the row just below the lowest row any item covers, keeps its
        /// RowSpan, and clips ColSpan to the column count. Example: Columns with two entries and
        /// items reaching row 3 give RowIndex 4 and CellIndex 1, and a ColSpan of 3 becomes 2. In
        /// an empty grid the item goes to row 1. Returns false and adds nothing for a section
        /// without a smart-table-layout control.
        /// </summary>
        protected Boolean AddFormItem(FormItem fItem, FormSection sec)
        {
            Boolean retVal = false;
            FormControl smartLayoutControl = sec.Control;
            if (smartLayoutControl != null && smartLayoutControl.Type.Equals(SmartTableLayoutType))
            {
                Int32 yMax = 0;
                Int32 xMax = smartLayoutControl.Columns.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Length;
                foreach (FormItem item in smartLayoutControl.Items)
                {
                    if ((item.RowIndex + item.RowSpan - 1) > yMax)
                    {
                        yMax = item.RowIndex + item.RowSpan - 1;
                    }
                    if ((item.CellIndex + item.ColSpan - 1) > xMax)
                    {
                        xMax = item.CellIndex + item.ColSpan - 1;
                    }
                }

                fItem.RowIndex = yMax + 1;
                fItem.CellIndex = 1;
                // When Columns has no entries and no item extends the width, xMax is 0 and ColSpan
                // is left as it is.
                if (xMax > 0 && fItem.ColSpan > xMax)
                {
                    fItem.ColSpan = xMax;
                }
                smartLayoutControl.Items.Add(fItem);
                retVal = true;
            }
            return retVal;
        }
        #endregion

        #region Remove FormItem Helper Methods
        /// <summary>
        /// Searches grid sections only, taking the last item whose Uid matches, then removes it and
        /// compacts empty rows. An unknown uid does nothing.
        /// </summary>
        public void RemoveFormItem(Guid itemUid)
        {
            FormSection sec = null;
            FormItem stlItem = null;
            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection innerSec in cell.Sections)
                    {
                        if (innerSec.Control != null && innerSec.Control.Type.Equals(SmartTableLayoutType))
                        {
                            foreach (FormItem item in innerSec.Control.Items)
                            {
                                if (item.Uid.Equals(itemUid.ToString("N")))
                                {
                                    stlItem = item;
                                    sec = innerSec;
                                }
                            }
                        }
                    }
                }
            }

            if (sec != null && stlItem != null)
            {
                RemoveFormItemFromSection(stlItem, sec);
            }
        }

        /// <summary>
        /// Reference-based counterpart of the GUID overload: the item is found by identity, and its
        /// section is located the same way.
        /// </summary>
        protected void RemoveFormItem(FormItem formItem)
        {
            FormSection sec = null;
            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection innerSec in cell.Sections)
                    {
                        if (innerSec.Control != null && innerSec.Control.Type.Equals(SmartTableLayoutType))
                        {
                            foreach (FormItem item in innerSec.Control.Items)
                            {
                                if (item == formItem)
                                {
                                    sec = innerSec;
                                }
                            }
                        }
                    }
                }
            }

            if (sec != null)
            {
                RemoveFormItemFromSection(formItem, sec);
            }
        }

        /// <summary>
        /// itemSection must have a Control, because its Items list is used directly. Removing an
        /// item can leave whole rows empty, so compaction runs right away; items are never moved
        /// sideways to fill partial gaps.
        /// </summary>
        protected void RemoveFormItemFromSection(FormItem formItem, FormSection itemSection)
        {
            FormControl smartLayoutControl = itemSection.Control;
            smartLayoutControl.Items.Remove(formItem);
            RemoveEmptyStringsFromSmartTableLayout(itemSection);
        }

        /// <summary>
        /// Rebuilds the occupancy grid, and for every row where no column is covered, moves each
        /// item starting at or below that row up one. The grid is built once, so row numbers refer
        /// to positions before any shift. Example: with rows 2 and 3 empty, an item at row 4 moves
        /// to 3 and then to 2. An empty grid has yMax 0, so nothing happens.
        /// </summary>
        protected void RemoveEmptyStringsFromSmartTableLayout(FormSection itemSection)
        {
            FormControl smartLayoutControl = itemSection.Control;
            if (smartLayoutControl != null && smartLayoutControl.Type.Equals(SmartTableLayoutType))
            {
                Int32 yMax = 0;
                Int32 xMax = smartLayoutControl.Columns.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Length;
                foreach (FormItem item in smartLayoutControl.Items)
                {
                    if ((item.RowIndex + item.RowSpan - 1) > yMax)
                    {
                        yMax = item.RowIndex + item.RowSpan - 1;
                    }
                    if ((item.CellIndex + item.ColSpan - 1) > xMax)
                    {
                        xMax = item.CellIndex + item.ColSpan - 1;
                    }
                }

                Guid[,] matrix = new Guid[yMax, xMax];
                foreach (FormItem item in smartLayoutControl.Items)
                {
                    for (Int32 y = item.RowIndex; y < (item.RowIndex + item.RowSpan); y++)
                    {
                        for (Int32 x = item.CellIndex; x < (item.CellIndex + item.ColSpan); x++)
                        {
                            matrix[y - 1, x - 1] = new Guid(item.Uid);
                        }
                    }
                }

                for (Int32 y = 1; y <= yMax; y++)
                {
                    Boolean isEmptyString = true;
                    for (Int32 x = 1; x <= xMax; x++)
                    {
                        if (matrix[y - 1, x - 1] != Guid.Empty)
                        {
                            isEmptyString = false;
                        }
                    }
                    if (isEmptyString)
                    {
                        foreach (FormItem item in smartLayoutControl.Items)
                        {
                            if (item.RowIndex >= y)
                            {
                                item.RowIndex -= 1;
                            }
                        }
                    }
                }
            }
        }
        #endregion
        
        #region Move FormItem Helper Methods
        public void MoveFormItemLeft(Guid uid)
        {
            MoveFormItem(uid, "left");
        }

        public void MoveFormItemRight(Guid uid)
        {
            MoveFormItem(uid, "right");
        }

        public void MoveFormItemUp(Guid uid)
        {
            MoveFormItem(uid, "up");
        }

        public void MoveFormItemDown(Guid uid)
        {
            MoveFormItem(uid, "down");
        }

        /// <summary>
        /// Moves one grid item one step, mostly in a two-column smart table layout. It builds the
        /// occupancy grid once and makes every grid test against that snapshot, while RowIndex and
        /// CellIndex values are edited on the live items. Every path that finds the item ends with
        /// empty-row compaction. Several branches read columns 1 and 2 directly (array indexes 0
        /// and 1), so they expect at least two grid columns.
        /// </summary>
        protected void MoveFormItem(Guid itemUid, string direction)
        {
            FormSection sec = null;
            FormItem stlItem = null;
            foreach (FormRow row in FTable.Rows)
            {
                foreach (FormCell cell in row.Cells)
                {
                    foreach (FormSection innerSec in cell.Sections)
                    {
                        if (innerSec.Control != null && innerSec.Control.Type.Equals(SmartTableLayoutType))
                        {
                            foreach (FormItem item in innerSec.Control.Items)
                            {
                                if (item.Uid.Equals(itemUid.ToString("N")))
                                {
                                    stlItem = item;
                                    sec = innerSec;
                                }
                            }
                        }
                    }
                }
            }

            // An unknown uid leaves sec null, and the method returns without compaction. sec and
            // stlItem are always assigned together, so stlItem is set whenever sec is.
            if (sec != null)
            {
                FormControl smartLayoutControl = sec.Control;
                if (smartLayoutControl == null || !smartLayoutControl.Type.Equals(SmartTableLayoutType))
                {
                    return;
                }

                // The position and spans are captured before any edit, so every branch below works
                // from the item's original place.
                Int32 x = stlItem.CellIndex;
                Int32 y = stlItem.RowIndex;
                Int32 xSpan = stlItem.ColSpan;
                Int32 ySpan = stlItem.RowSpan;
                Int32 yMax = 0;
                Int32 xMax = smartLayoutControl.Columns.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Length;
                foreach (FormItem item in smartLayoutControl.Items)
                {
                    if ((item.RowIndex + item.RowSpan - 1) > yMax)
                    {
                        yMax = item.RowIndex + item.RowSpan - 1;
                    }
                    if ((item.CellIndex + item.ColSpan - 1) > xMax)
                    {
                        xMax = item.CellIndex + item.ColSpan - 1;
                    }
                }

                Guid[,] matrix = new Guid[yMax, xMax];
                foreach (FormItem item in smartLayoutControl.Items)
                {
                    for (Int32 yc = item.RowIndex; yc < (item.RowIndex + item.RowSpan); yc++)
                    {
                        for (Int32 xc = item.CellIndex; xc < (item.CellIndex + item.ColSpan); xc++)
                        {
                            matrix[yc - 1, xc - 1] = new Guid(item.Uid);
                        }
                    }
                }

                switch (direction)
                {
                    case "right":
                        // Only a single-width item in column 1 of a grid with more than one column
                        // can move right. The two checks ask whether the column-2 item at the
                        // item's top row also covers the row above, or the one at its bottom row
                        // also covers the row below. Either case means a column-2 item straddles
                        // the band of rows the item occupies.
                        if (x == 1 && xSpan == 1 && xMax > 1)
                        {
                            Int32 currY = y;
                            Int32 currYEnd = y + ySpan - 1;
                            Boolean isSingleRows = true;

                            if (currY > 1)
                            {
                                if (matrix[currY - 1, 1] != Guid.Empty && matrix[currY - 1, 1] == matrix[currY - 2, 1])
                                {
                                    isSingleRows = false;
                                }
                            }
                            if (currYEnd < yMax)
                            {
                                if (matrix[currYEnd - 1, 1] != Guid.Empty && matrix[currYEnd - 1, 1] == matrix[currYEnd, 1])
                                {
                                    isSingleRows = false;
                                }
                            }

                            // A clean band swaps columns: the item goes to column 2, and each
                            // distinct column-2 item in the band goes to column 1. The uid list
                            // stops a multi-row item from being shifted once per row. Example: A
                            // at (1,1) and B at (1,2), both 1x1, end with A in column 2 and B in
                            // column 1.
                            if (isSingleRows)
                            {
                                stlItem.CellIndex += 1;
                                List<Guid> affectedBigItemUids = new List<Guid>();
                                for (Int32 i = currY; i <= currYEnd; i++)
                                {
                                    Guid itemInCellUid = matrix[i - 1, 1];
                                    if (itemInCellUid != Guid.Empty && !affectedBigItemUids.Contains(itemInCellUid))
                                    {
                                        affectedBigItemUids.Add(itemInCellUid);
                                        FormItem affectedFormItem = GetSTLItemByUid(itemInCellUid);
                                        affectedFormItem.CellIndex -= 1;
                                    }
                                }
                            }
                            else
                            {
                                // Otherwise the item moves into column 2 below that column's
                                // lowest covered row, as found by MaxMatrixRow. The rows it leaves
                                // in column 1 stay free, and the final compaction removes any that
                                // end up fully empty.
                                stlItem.CellIndex += 1;
                                stlItem.RowIndex = MaxMatrixRow(matrix, 2, yMax);
                            }
                        }
                        break;

                    case "left":
                        // Mirror of "right" for a single-width item in column 2. It tests column 1
                        // (array index 0) for items that straddle the band, then either swaps
                        // columns or moves the item below column 1's lowest covered row.
                        if (x == 2 && xSpan == 1)
                        {
                            Int32 currY = y;
                            Int32 currYEnd = y + ySpan - 1;
                            Boolean isSingleRows = true;

                            if (currY > 1)
                            {
                                if (matrix[currY - 1, 0] != Guid.Empty && matrix[currY - 1, 0] == matrix[currY - 2, 0])
                                {
                                    isSingleRows = false;
                                }
                            }
                            if (currYEnd < yMax)
                            {
                                if (matrix[currYEnd - 1, 0] != Guid.Empty && matrix[currYEnd - 1, 0] == matrix[currYEnd, 0])
                                {
                                    isSingleRows = false;
                                }
                            }

                            if (isSingleRows)
                            {
                                stlItem.CellIndex -= 1;
                                List<Guid> affectedBigItemUids = new List<Guid>();
                                for (Int32 i = currY; i <= currYEnd; i++)
                                {
                                    Guid itemInCellUid = matrix[i - 1, 0];
                                    if (itemInCellUid != Guid.Empty && !affectedBigItemUids.Contains(itemInCellUid))
                                    {
                                        affectedBigItemUids.Add(itemInCellUid);
                                        FormItem affectedFormItem = GetSTLItemByUid(itemInCellUid);
                                        affectedFormItem.CellIndex += 1;
                                    }
                                }
                            }
                            else
                            {
                                stlItem.CellIndex -= 1;
                                stlItem.RowIndex = MaxMatrixRow(matrix, 1, yMax);
                            }
                        }
                        break;

                    case "down":
                        // Moving down is handled inside the grid here; an item that already ends
                        // on the bottom row takes the else branch below.
                        if ((y + ySpan - 1 < yMax))
                        {
                            if (xSpan == 1)
                            {
                                // itemBelowUid is the cell just under the item's bottom row in its
                                // own column: row y + ySpan, stored at array row y + ySpan - 1.
                                Guid itemBelowUid = matrix[y + ySpan - 1, x - 1];

                                if (itemBelowUid == Guid.Empty)
                                {
                                    // With a free cell below, the item steps down one row. If the
                                    // grid has exactly two columns (upper bound 1) and the other
                                    // column is free at row y, every item starting below row y
                                    // then moves up one. The moved item, now at y + 1, is included
                                    // in that shift.
                                    stlItem.RowIndex += 1;
                                    if (matrix.GetUpperBound(1) == 1 && matrix[y - 1, (x == 1 ? 1 : 0)] == Guid.Empty)
                                    {
                                        foreach (FormItem item in smartLayoutControl.Items)
                                        {
                                            if (item.RowIndex > y)
                                            {
                                                item.RowIndex -= 1;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    FormItem itemBelow = GetSTLItemByUid(itemBelowUid);
                                    // A single-width item below simply trades places: it takes row
                                    // y, and the moved item goes under it. Example: an item at row
                                    // 2 (span 1) with a span-2 item at row 3 below it leaves the
                                    // lower item at row 2 and the moved item at row 4.
                                    if (itemBelow.ColSpan == 1)
                                    {
                                        //send item down
                                        stlItem.RowIndex = y + itemBelow.RowSpan;
                                        itemBelow.RowIndex = y;
                                    }
                                    else
                                    {
                                        // Under a wide item, a plain swap is allowed only when the
                                        // other column is free across all of the moved item's
                                        // rows.
                                        Boolean moveToBottom = true;
                                        for (Int32 i = y; i < (y + ySpan); i++)
                                        {
                                            if (matrix[i - 1, (x == 1 ? 1 : 0)] != Guid.Empty)
                                            {
                                                moveToBottom = false;
                                                break;
                                            }
                                        }
                                        if (moveToBottom == true)
                                        {
                                            stlItem.RowIndex = y + itemBelow.RowSpan;
                                            itemBelow.RowIndex = y;
                                        }
                                        else
                                        {
                                            // Otherwise free rows are counted in the item's column
                                            // directly below the wide item, down to the bottom
                                            // row. If they cannot hold ySpan rows, every item
                                            // starting at or after the row under the wide item is
                                            // pushed down by the shortfall before the item is
                                            // placed there. Example: with A at (1,1), C at (1,2),
                                            // a wide W at row 2 and yMax 2, there are no free
                                            // rows, no items to push, and A goes to row 3.
                                            Int32 freeRows = 0;
                                            for (Int32 i = (itemBelow.RowIndex + itemBelow.RowSpan); i <= yMax; i++)
                                            {
                                                if (matrix[i - 1, stlItem.CellIndex - 1] != Guid.Empty)
                                                {
                                                    break;
                                                }
                                                else
                                                {
                                                    freeRows++;
                                                }
                                            }
                                            
                                            if (freeRows >= ySpan)
                                            {
                                                stlItem.RowIndex = itemBelow.RowIndex + itemBelow.RowSpan;
                                            }
                                            else
                                            {
                                                Int32 rowsToShift = ySpan - freeRows;
                                                Int32 moveStart = itemBelow.RowIndex + itemBelow.RowSpan;
                                                foreach (FormItem item in smartLayoutControl.Items)
                                                {
                                                    if (item.RowIndex >= moveStart)
                                                    {
                                                        item.RowIndex += rowsToShift;
                                                    }
                                                }

                                                stlItem.RowIndex = itemBelow.RowIndex + itemBelow.RowSpan;
                                            }

                                            // Then, bottom-up over the item's old rows, each row
                                            // whose other column was free in the snapshot makes
                                            // every item starting below it move up one, closing
                                            // the gap left behind. In the example, row 1 still
                                            // holds C, so nothing moves.
                                            for (Int32 i = (y + ySpan - 1); i >= y; i--)
                                            {
                                                if (matrix[i - 1, (x == 1 ? 1 : 0)] == Guid.Empty)
                                                {
                                                    foreach (FormItem item in smartLayoutControl.Items)
                                                    {
                                                        if (item.RowIndex > i)
                                                        {
                                                            item.RowIndex -= 1;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                            else
                            {
                                // A wide item swaps with the block below it: the shortest run of
                                // rows, starting right below the item, that IsFullBlock says no
                                // item crosses at its edges. If none qualifies, the block is just
                                // the next row. The block's items move up to start at y, and the
                                // wide item goes right after them.
                                Int32 moveStart = y + ySpan;
                                Int32 moveEnd = y + ySpan;

                                for (Int32 i = moveEnd; i <= yMax; i++)
                                {
                                    if (IsFullBlock(matrix, moveStart, i))
                                    {
                                        moveEnd = i;
                                        break;
                                    }
                                }

                                // Example: a wide W at row 1 with A at (2,1) and B at (2,2) makes
                                // row 2 the block, so A and B go to row 1 and W to 1 + 2 - 2 + 1 =
                                // 2.
                                foreach (FormItem item in smartLayoutControl.Items)
                                {
                                    if (item.Uid == stlItem.Uid)
                                    {
                                        item.RowIndex = y + moveEnd - moveStart + 1;
                                    }
                                    else
                                    {
                                        if (item.RowIndex >= moveStart && item.RowIndex <= moveEnd)
                                        {
                                            item.RowIndex = y + item.RowIndex - moveStart;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // At the bottom row the item moves down into a new row. If its old row
                            // is left fully empty, the final compaction pulls the item back up.
                            if ((y + ySpan - 1) == yMax)
                            {
                                stlItem.RowIndex += 1;
                            }
                        }
                        
                        break;

                    case "up":
                        // Mirror of "down"; an item at row 1 takes the else branch below.
                        if (y > 1)
                        {
                            if (xSpan == 1)
                            {
                                // itemAboveUid is the cell in the item's column just above its top
                                // row: row y - 1, stored at array row y - 2.
                                Guid itemAboveUid = matrix[y - 2, x - 1];

                                if (itemAboveUid == Guid.Empty)
                                {
                                    // With a free cell above, the item steps up one row, and under
                                    // the same two-column condition items starting below row y
                                    // then move up one. The moved item now sits at y - 1, so it is
                                    // not part of that shift.
                                    stlItem.RowIndex -= 1;
                                    if (matrix.GetUpperBound(1) == 1 && matrix[y - 1, (x == 1 ? 1 : 0)] == Guid.Empty)
                                    {
                                        foreach (FormItem item in smartLayoutControl.Items)
                                        {
                                            if (item.RowIndex > y)
                                            {
                                                item.RowIndex -= 1;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    FormItem itemAbove = GetSTLItemByUid(itemAboveUid);
                                    // A single-width item above trades places: the moved item
                                    // takes its RowIndex, and the item above drops by ySpan.
                                    // Example: an item above on rows 1-2 and a moved item at row 3
                                    // with span 1 end at rows 2 and 1.
                                    if (itemAbove.ColSpan == 1)
                                    {
                                        //pull item up
                                        stlItem.RowIndex = itemAbove.RowIndex;
                                        itemAbove.RowIndex += ySpan;
                                    }
                                    else
                                    {
                                        // checkCell is the other column as a 1-based number. If
                                        // the other column is free across the item's rows, the
                                        // plain swap is allowed.
                                        Int32 checkCell = (x == 1 ? 2 : 1);
                                        Boolean pullToTop = true;
                                        for (Int32 i = y; i < (y + ySpan); i++)
                                        {
                                            if (matrix[i - 1, checkCell - 1] != Guid.Empty)
                                            {
                                                pullToTop = false;
                                                break;
                                            }
                                        }
                                        if (pullToTop == true)
                                        {
                                            stlItem.RowIndex = itemAbove.RowIndex;
                                            itemAbove.RowIndex += ySpan;
                                        }
                                        else
                                        {
                                            // Otherwise free rows are counted in the item's column
                                            // above the wide item, up to row 1, and rowsToShift is
                                            // the shortfall, never negative. Example: with D at
                                            // (1,2) and (1,1) free, a wide W at row 2, and A at
                                            // (3,1) beside C at (3,2), one free row covers A's
                                            // span, so A goes to row 2 - 1 = 1 beside D.
                                            Int32 freeRows = 0;
                                            for (Int32 i = (itemAbove.RowIndex - 1); i >= 1; i--)
                                            {
                                                if (matrix[i - 1, stlItem.CellIndex - 1] != Guid.Empty)
                                                {
                                                    break;
                                                }
                                                else
                                                {
                                                    freeRows++;
                                                }
                                            }
                                            Int32 rowsToShift = Math.Max(0, ySpan - freeRows);
                                            if (freeRows >= ySpan)
                                            {
                                                stlItem.RowIndex = itemAbove.RowIndex - stlItem.RowSpan;
                                            }
                                            else
                                            {
                                                // Without enough room, every item starting at or
                                                // below the wide item moves down by the shortfall,
                                                // and the moved item is then placed just above the
                                                // wide item's new row.
                                                Int32 moveStart = itemAbove.RowIndex;
                                                foreach (FormItem item in smartLayoutControl.Items)
                                                {
                                                    if (item.RowIndex >= moveStart)
                                                    {
                                                        item.RowIndex += rowsToShift;
                                                    }
                                                }
                                                
                                                stlItem.RowIndex = itemAbove.RowIndex - stlItem.RowSpan;
                                            }

                                            // Gap closing works as in "down", but the threshold
                                            // adds rowsToShift, because rows at and below the wide
                                            // item were just pushed down by that amount.
                                            for (Int32 i = (y + ySpan - 1); i >= y; i--)
                                            {
                                                if (matrix[i - 1, (x == 1 ? 1 : 0)] == Guid.Empty)
                                                {
                                                    foreach (FormItem item in smartLayoutControl.Items)
                                                    {
                                                        if (item.RowIndex > (i + rowsToShift))
                                                        {
                                                            item.RowIndex -= 1;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                            else
                            {
                                // A wide item swaps with the block directly above it: the shortest
                                // run of rows ending at y - 1 that IsFullBlock accepts, or just
                                // row y - 1 if none does. The wide item moves to the block's top
                                // row, and each block item moves down by the wide item's RowSpan.
                                // Example: A at (1,1), B at (1,2) and a wide W at row 2 make row 1
                                // the block, so W goes to row 1 and A and B to row 2.
                                Int32 moveStart = y - 1;
                                Int32 moveEnd = y - 1;

                                for (Int32 i = moveStart; i >= 1; i--)
                                {
                                    if (IsFullBlock(matrix, i, moveEnd))
                                    {
                                        moveStart = i;
                                        break;
                                    }
                                }

                                foreach (FormItem item in smartLayoutControl.Items)
                                {
                                    if (item.Uid == stlItem.Uid)
                                    {
                                        item.RowIndex = moveStart;
                                    }
                                    else
                                    {
                                        if (item.RowIndex >= moveStart && item.RowIndex <= moveEnd)
                                        {
                                            item.RowIndex = item.RowIndex + stlItem.RowSpan;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // At row 1 the item cannot go higher, so every other item moves down
                            // one. Anything that shared row 1 with it now starts at row 2, leaving
                            // the item alone on row 1.
                            if (y == 1)
                            {
                                // push item down
                                foreach (FormItem item in smartLayoutControl.Items)
                                {
                                    if (item.Uid != stlItem.Uid)
                                    {
                                        item.RowIndex += 1;
                                    }
                                }
                            }
                        }
                        break;
                }
                // Compaction runs after every direction, including moves that changed nothing, so
                // any fully empty row left by the move is removed.
                RemoveEmptyStringsFromSmartTableLayout(sec);
            }
        }

        /// <summary>
        /// Returns the row just below the lowest covered cell in column col (1-based), scanning
        /// upward from maxRow; a fully free column gives 1. Example: column 2 covered at rows 1-2
        /// with maxRow 4 returns 3. A maxRow of 0 skips the loop and also returns 1.
        /// </summary>
        protected static Int32 MaxMatrixRow(Guid[,] matrix, Int32 col, Int32 maxRow)
        {
            Int32 yMax = maxRow + 1;
            for (Int32 y = maxRow; y > 0; y--)
            {
                if (matrix[y - 1, col - 1] != Guid.Empty)
                {
                    yMax = y + 1;
                    break;
                }
                if (y == 1)
                {
                    yMax = y;
                }
            }
            return yMax;
        }

        /// <summary>
        /// Tells whether rows row1..row2 form a block that no item crosses. Returns false if either
        /// of the first two columns holds the same value on both sides of the top edge (rows row1 -
        /// 1 and row1) or the bottom edge (rows row2 and row2 + 1). Edges at the grid's top or
        /// bottom are not checked. Two free cells also compare equal, so a free cell on both sides
        /// of an edge counts as crossing. The grid needs at least two columns.
        /// </summary>
        protected static Boolean IsFullBlock(Guid[,] matrix, Int32 row1, Int32 row2)
        {
            Boolean retVal = true;

            if (row1 > 1)
            {
                if (matrix[row1 - 1, 0] == matrix[row1 - 2, 0] || matrix[row1 - 1, 1] == matrix[row1 - 2, 1])
                {
                    retVal = false;
                }
            }

            if (row2 < matrix.GetUpperBound(0) + 1)
            {
                if (matrix[row2 - 1, 0] == matrix[row2, 0] || matrix[row2 - 1, 1] == matrix[row2, 1])
                {
                    retVal = false;
                }
            }
            return retVal;
        }
        #endregion

        #region Create Section and FormItem Helper Methods
        /// <summary>
        /// Builds a detached section ready for AddSection: a smart-table-layout control with no
        /// items, fresh "N"-format uids for the section and the control, and one label tagged with
        /// the current UI culture name. columns is the value the grid code splits on ';' to count
        /// columns, so two non-empty entries make a two-column grid.
        /// </summary>
        public static FormSection CreateSectionSTL(BorderType borderType, bool showTitle, string title, Unit width, string columns, Int32 cellPadding)
        {
            FormSection newSec = new FormSection();
            newSec.BorderType = (Int32)borderType;
            newSec.ShowLabel = showTitle;
            newSec.Uid = Guid.NewGuid().ToString("N");

            newSec.Labels.Add(new FormLabel(title, Thread.CurrentThread.CurrentUICulture.Name));
            FormControl stl = new FormControl(SmartTableLayoutType);
            stl.Width = width.ToString();
            stl.Uid = Guid.NewGuid().ToString("N");
            stl.Columns = columns;
            stl.CellPadding = cellPadding;
            newSec.Control = stl;
            return newSec;
        }

        /// <summary>
        /// Like CreateSectionSTL but with any control type; controlProperty is stored unparsed in
        /// the property's Data. The grid helpers skip a section made this way unless controlType
        /// equals SmartTableLayoutType.
        /// </summary>
        public static FormSection CreateSectionCustom(BorderType borderType, bool showTitle, string title, string controlType, string controlProperty)
        {
            FormSection newSec = new FormSection();
            newSec.BorderType = (Int32)borderType;
            newSec.ShowLabel = showTitle;
            newSec.Uid = Guid.NewGuid().ToString("N");
            newSec.Labels.Add(new FormLabel(title, Thread.CurrentThread.CurrentUICulture.Name));
            FormControl ctrl = new FormControl(controlType);
            ctrl.Uid = Guid.NewGuid().ToString("N");
            FormControlProperty property = new FormControlProperty();
            property.Data = controlProperty;
            ctrl.Property = property;
            newSec.Control = ctrl;
            return newSec;
        }

        /// <summary>
        /// Returns the highest ItemIndex in the cell, or -1 for a cell with no sections. The add
        /// helpers start their own scans from 0 instead, so they give 1 for an empty cell.
        /// </summary>
        protected static Int32 GetMaxSectionIndex(FormCell cell)
        {
            Int32 maxIndex = -1;
            foreach (FormSection section in cell.Sections)
            {
                if (section.ItemIndex > maxIndex)
                {
                    maxIndex = section.ItemIndex;
                }
            }
            return maxIndex;
        }

        /// <summary>
        /// Builds a detached grid item with the given position and spans taken as they are, without
        /// checks. AddFormItem later overwrites RowIndex and CellIndex and may clip ColSpan. The
        /// grid code expects 1-based indexes and spans of at least 1.
        /// </summary>
        public static FormItem CreateFormItemCustom(Int32 rowIndex, Int32 cellIndex, Int32 rowSpan, Int32 colSpan, bool showTitle, string title, Unit labelWidth, Int16 tabIndex, string controlType, string controlProperty)
        {
            FormItem formItem = new FormItem();
            formItem.RowIndex = rowIndex;
            formItem.CellIndex = cellIndex;
            formItem.RowSpan = rowSpan;
            formItem.ColSpan = colSpan;
            formItem.ShowLabel = showTitle;
            formItem.Uid = Guid.NewGuid().ToString("N");
            formItem.Labels.Add(new FormLabel(title, Thread.CurrentThread.CurrentUICulture.Name));
            formItem.LabelWidth = labelWidth.ToString();
            formItem.TabIndex = tabIndex;
            FormControl control = new FormControl(controlType);
            FormControlProperty prop = new FormControlProperty();
            prop.Data = controlProperty;
            control.Property = prop;
            control.Uid = Guid.NewGuid().ToString("N");
            formItem.Control = control;
            return formItem;
        }

        /// <summary>
        /// Picks the title of a label whose Code matches the current UI culture name, ignoring
        /// case; with several matches the last one wins. If that gives null or empty, it falls back
        /// to the last label with a non-empty title, and returns an empty string when there is
        /// none. Example: labels (en-US, "Name") and (de-DE, "") under de-DE yield "Name".
        /// </summary>
        public static string GetCurrentCultureLabel(FormItem formItem)
        {
            var res = string.Empty;
            foreach (FormLabel lbl in formItem.Labels)
            {
                if (lbl.Code.Equals(Thread.CurrentThread.CurrentUICulture.Name, StringComparison.OrdinalIgnoreCase))
                {
                    res = lbl.Title;
                }
            }

            if (string.IsNullOrEmpty(res))
            {
                foreach (FormLabel lbl in formItem.Labels)
                {
                    if (!string.IsNullOrEmpty(lbl.Title))
                    {
                        res = lbl.Title;
                    }
                }
            }
            return res;
        }

        #endregion
    }
}
