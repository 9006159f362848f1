/*
 * Moves SmartTableLayoutDataItem objects one step left, right, up or down in a grid, or removes
 * one, and then squeezes out rows left fully empty. Positions are 1-based: RowIndex and RowSpan
 * give rows, ItemIndex and ColSpan give columns. Each public move calls Move. Move first paints
 * every item's uid into a rows-by-columns Guid matrix, then reads neighbours from that snapshot
 * while rewriting RowIndex and ItemIndex on the shared item objects in place, and ends with
 * ResizeSmartTableLayout. The horizontal moves and the block edge checks look only at the first
 * two columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prirador.BusinessFoundation
{
    /// <summary>
    /// Provides methods and properties for table operations
    /// </summary>
    public class SmartTableLayoutManager
    {
        #region Attributes

        /// <summary>
        /// Held by reference: the items passed to the constructor or set here are the same objects
        /// whose positions the move and remove methods rewrite.
        /// </summary>
        private List<SmartTableLayoutDataItem> _dataItems;
        /// <summary>
        /// Width of every occupancy matrix built here; each item's ItemIndex + ColSpan - 1 must not
        /// exceed it, or filling the matrix indexes past the array.
        /// </summary>
        private int _columnsCount;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the numbers of columns of the TableLayout
        /// </summary>
        public int ColumnsCount
        {
            get
            {
                return _columnsCount;
            }
            set
            {
                _columnsCount = value;
            }
        }

        /// <summary>
        /// Gets or sets a list of data items of the table.
        /// </summary>
        public List<SmartTableLayoutDataItem> DataItems
        {
            get
            {
                return _dataItems;
            }
            set
            {
                _dataItems = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new intance of the SmartTableLayoutManager.
        /// </summary>
        /// <param name="dataItems"></param>
        /// <param name="columnsCount"></param>
        public SmartTableLayoutManager(List<SmartTableLayoutDataItem> dataItems, int columnsCount)
        {
            // The list reference is stored as given, so the caller sees every position change made
            // through this manager.
            _dataItems = dataItems;
            _columnsCount = columnsCount;
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Finds table item with the specified unique identifier.
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public SmartTableLayoutDataItem GetTableItem(Guid uid)
        {
            SmartTableLayoutDataItem item = null;

            // Scans the whole list without stopping, so when several items share a uid the last
            // one wins; null comes back when none match.
            foreach (SmartTableLayoutDataItem dataItem in _dataItems)
            {
                if (dataItem.Uid == uid)
                {
                    item = dataItem;
                }
            }

            return item;
        }

        /// <summary>
        /// Gets the rows count of the table.
        /// </summary>
        /// <returns></returns>
        public int GetRowsCount()
        {
            // The count is the lowest row any item reaches: an item at RowIndex 3 with RowSpan 2
            // ends on row 4, so the result is at least 4. An empty list gives 0.
            int count = 0;

            foreach (SmartTableLayoutDataItem item in _dataItems)
            {
                if (item.RowIndex + item.RowSpan - 1 > count)
                {
                    count = item.RowIndex + item.RowSpan - 1;
                }
            }

            return count;
        }

        /// <summary>
        /// Moves table item left once position.
        /// </summary>
        /// <param name="uid"></param>
        public void MoveSmartTableLayoutItemLeft(Guid uid)
        {
            Move(uid, "left");
        }

        /// <summary>
        /// Moves table item right once position.
        /// </summary>
        /// <param name="uid"></param>
        public void MoveSmartTableLayoutItemRight(Guid uid)
        {
            Move(uid, "right");
        }

        /// <summary>
        /// Moves table item up once position.
        /// </summary>
        /// <param name="uid"></param>
        public void MoveSmartTableLayoutItemUp(Guid uid)
        {
            Move(uid, "up");
        }

        /// <summary>
        /// Moves table item down once position.
        /// </summary>
        /// <param name="uid"></param>
        public void MoveTableItemDown(Guid uid)
        {
            Move(uid, "down");
        }

        #endregion

        #region Protected Members

        private void Move(Guid uid, string direction)
        {
            // Precondition: uid must belong to an item in DataItems. Direction is compared against
            // exact lowercase strings; any other text moves nothing but still compacts rows.
            SmartTableLayoutDataItem item = GetTableItem(uid);

            // Old position captured up front; later branches work from these values even after
            // item's own properties have been rewritten.
            int index = item.ItemIndex;
            int rowIndex = item.RowIndex;
            int colSpan = item.ColSpan;
            int rowSpan = item.RowSpan;

            int rowsCount = this.GetRowsCount();

            // Filling table
            Guid[,] occupied = new Guid[rowsCount, _columnsCount];

            // Snapshot of the layout before the move; where items overlap, later ones in the list
            // overwrite earlier ones, and the matrix is not refreshed as positions change below,
            // so every neighbour test reads the old layout.
            foreach (SmartTableLayoutDataItem dataItem in _dataItems)
            {
                for (int i = dataItem.RowIndex; i < dataItem.RowIndex + dataItem.RowSpan; i++)
                {
                    for (int j = dataItem.ItemIndex; j < dataItem.ItemIndex + dataItem.ColSpan; j++)
                    {
                        occupied[i - 1, j - 1] = dataItem.Uid;
                    }
                }
            }

            // ---------- Move Right ---------------
            if (direction == "right")
            {
                // Moving right is only taken for a single-column item in the first column of a
                // layout with more than one column; otherwise this branch changes nothing.
                if (index == 1 && colSpan == 1 && _columnsCount > 1)
                {
                    int yaxisFirst = rowIndex;
                    int yaxisLast = rowIndex + rowSpan - 1;

                    // Stays true when no column-2 item crosses the top or bottom edge of this
                    // item's row band, meaning the column-2 items beside it can simply trade
                    // places with it.
                    bool leftIsMerge = true;

                    // is current an merge item
                    if (yaxisFirst > 1)
                    {
                        // Top edge: the column-2 cell on the item's first row holds the same uid
                        // as the cell just above, so that neighbour starts higher than this item.
                        if (occupied[yaxisFirst - 1, 1] != Guid.Empty)
                        {
                            if (occupied[yaxisFirst - 1, 1] == occupied[yaxisFirst - 2, 1])
                            {
                                leftIsMerge = false;
                            }
                        }
                    }

                    // is next item (right item) an merge item
                    if (yaxisLast < rowsCount)
                    {
                        // Bottom edge: in 0-based terms occupied[yaxisLast, 1] is the row just
                        // below the item, so an equal uid means the neighbour runs past the item's
                        // last row.
                        if (occupied[yaxisLast - 1, 1] != Guid.Empty)
                        {
                            if (occupied[yaxisLast - 1, 1] == occupied[yaxisLast, 1])
                            {
                                leftIsMerge = false;
                            }
                        }
                    }

                    if (leftIsMerge == false)
                    {
                        item.ItemIndex = item.ItemIndex + 1;

                        // When a neighbour crosses the band, the item goes to the row after the
                        // lowest occupied column-2 cell instead, e.g. row 4 when column 2 is
                        // filled down to row 3.
                        item.RowIndex = EmptyRowBlockStart(occupied, 2, rowsCount);
                    }
                    else
                    {
                        item.ItemIndex = item.ItemIndex + 1;

                        // Swap case: each distinct column-2 item in the band moves to column 1;
                        // tempfier keeps a tall neighbour, seen on several rows, from being
                        // shifted twice. Example: A at row 1 column 1, B at row 1 column 2; moving
                        // A right leaves A in column 2 and B in column 1.
                        List<Guid> tempfier = new List<Guid>();

                        for (int y = yaxisFirst; y <= yaxisLast; y++)
                        {
                            Guid uidY = occupied[y - 1, 1];

                            if (uidY != Guid.Empty && !tempfier.Contains(uidY))
                            {
                                tempfier.Add(uidY);

                                SmartTableLayoutDataItem dataItem = GetTableItem(uidY);
                                dataItem.ItemIndex = dataItem.ItemIndex - 1;
                            }
                        }
                    }
                }
            }

            // --------------- Move Left ---------------
            if (direction == "left")
            {
                // Mirror of the right move: only a single-column item standing in column 2 is
                // handled, and the neighbours checked and swapped are those in column 1.
                if (index == 2 && colSpan == 1)
                {
                    int yaxisFirst = rowIndex;
                    int yaxisLast = rowIndex + rowSpan - 1;

                    bool rightIsMerge = true;

                    // is current an merge item
                    if (yaxisFirst > 1)
                    {
                        if (occupied[yaxisFirst - 1, 0] != Guid.Empty)
                        {
                            if (occupied[yaxisFirst - 1, 0] == occupied[yaxisFirst - 2, 0])
                            {
                                rightIsMerge = false;
                            }
                        }
                    }

                    // is next item (right item) an merge item
                    if (yaxisLast < rowsCount)
                    {
                        if (occupied[yaxisLast - 1, 0] != Guid.Empty)
                        {
                            if (occupied[yaxisLast - 1, 0] == occupied[yaxisLast, 0])
                            {
                                rightIsMerge = false;
                            }
                        }
                    }

                    if (rightIsMerge == false)
                    {
                        item.ItemIndex = item.ItemIndex - 1;

                        // Falls back to the row after the lowest occupied column-1 cell.
                        item.RowIndex = EmptyRowBlockStart(occupied, 1, rowsCount);
                    }
                    else
                    {
                        item.ItemIndex = item.ItemIndex - 1;

                        List<Guid> tempfier = new List<Guid>();

                        for (int y = yaxisFirst; y <= yaxisLast; y++)
                        {
                            Guid uidY = occupied[y - 1, 0];

                            if (uidY != Guid.Empty && !tempfier.Contains(uidY))
                            {
                                tempfier.Add(uidY);

                                SmartTableLayoutDataItem dataItem = GetTableItem(uidY);
                                // Each distinct column-1 neighbour in the band goes to column 2,
                                // once.
                                dataItem.ItemIndex = dataItem.ItemIndex + 1;
                            }
                        }
                    }
                }
            }

            // ---------- Move down -------------
            if (direction == "down" && rowIndex + rowSpan - 1 < rowsCount)
            {
                // Moving down needs rows below the item's last row. A single-column item looks at
                // the cell directly under it, which is 0-based row rowIndex + rowSpan - 1.
                if (colSpan == 1)
                {
                    Guid lowItemUid = occupied[rowIndex + rowSpan - 1, index - 1];

                    if (lowItemUid != Guid.Empty)
                    {
                        SmartTableLayoutDataItem lowItem = GetTableItem(lowItemUid);

                        // Single-column neighbour below: the two trade places. Example: item on
                        // rows 2-3, neighbour on row 4 with RowSpan 1; the neighbour moves to row
                        // 2 and the item to rows 3-4.
                        if (lowItem.ColSpan == 1)
                        {
                            item.RowIndex = rowIndex + lowItem.RowSpan;
                            lowItem.RowIndex = rowIndex;
                        }
                        else
                        {
                            // Check for to feedback position
                            bool isEmptyRowBlock = true;

                            // The neighbour below spans columns. index == 1 ? 1 : 0 picks the
                            // other of the first two columns; if that column is empty along all of
                            // the item's rows, the wide item can rise into those rows while the
                            // item drops below it.
                            for (int j = rowIndex; j < rowIndex + rowSpan; j++)
                            {
                                if (occupied[j - 1, index == 1 ? 1 : 0] != Guid.Empty)
                                {
                                    isEmptyRowBlock = false;
                                    break;
                                }
                            }

                            // Put item to feedback to empty row block
                            if (isEmptyRowBlock)
                            {
                                item.RowIndex = rowIndex + lowItem.RowSpan;
                                lowItem.RowIndex = rowIndex;
                            }
                            else // Check for insert position
                            {
                                // Otherwise the item is placed right under the wide neighbour;
                                // this counts the free rows that follow it in the item's column,
                                // up to the next occupied cell or the table end.
                                int itemToEmptyRowBlock = 0; // Distance to empty row block (exclude)

                                for (int j = lowItem.RowIndex + lowItem.RowSpan; j <= rowsCount; j++)
                                {
                                    if (occupied[j - 1, item.ItemIndex - 1] != Guid.Empty)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        itemToEmptyRowBlock++;
                                    }
                                }

                                if (itemToEmptyRowBlock >= rowSpan)
                                {
                                    item.RowIndex = lowItem.RowIndex + lowItem.RowSpan;
                                }
                                else
                                {
                                    // Not enough room: every item starting on or after the row
                                    // below the wide neighbour is pushed down by the shortfall,
                                    // e.g. a shift of 1 for an item of RowSpan 2 with one free
                                    // row.
                                    int increaseRowCount = rowSpan - itemToEmptyRowBlock;

                                    foreach (SmartTableLayoutDataItem dataItem in _dataItems)
                                    {
                                        if (dataItem.RowIndex >= lowItem.RowIndex + lowItem.RowSpan)
                                        {
                                            dataItem.RowIndex += increaseRowCount;
                                        }
                                    }

                                    item.RowIndex = lowItem.RowIndex + lowItem.RowSpan;
                                }

                                // Cleanup
                                for (int i = rowIndex + rowSpan - 1; i >= rowIndex; i--)
                                {
                                    // Rows the item left whose other column was empty are now
                                    // blank. Each is closed by pulling later items up one row,
                                    // walking from the bottom so an earlier pull does not renumber
                                    // rows still to be checked.
                                    if (occupied[i - 1, index == 1 ? 1 : 0] == Guid.Empty)
                                    {
                                        foreach (SmartTableLayoutDataItem dataItem in _dataItems)
                                        {
                                            if (dataItem.RowIndex > i)
                                            {
                                                dataItem.RowIndex = dataItem.RowIndex - 1;
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Empty space below cell
                        item.RowIndex = item.RowIndex + 1;

                        // GetUpperBound(1) == 1 means the matrix has exactly two columns; then, if
                        // the other column was empty on the item's old first row, every item whose
                        // RowIndex now exceeds that row is pulled up one.
                        if (occupied.GetUpperBound(1) == 1)
                        {
                            if (occupied[rowIndex - 1, index == 1 ? 1 : 0] == Guid.Empty)
                            {
                                foreach (SmartTableLayoutDataItem dataItem in _dataItems)
                                {
                                    if (dataItem.RowIndex > rowIndex)
                                    {
                                        dataItem.RowIndex = dataItem.RowIndex - 1;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Check empty row block start
                    int emptyRowBlockStart = rowIndex + rowSpan;
                    // Wide item moving down trades places with the block of rows directly beneath
                    // it. The block starts on the row after the item and grows until
                    // CheckOccupyEmptyRowBlock finds no item crossing its edges; if no such end
                    // turns up, it stays one row long.
                    int emptyRowBlockEnd = rowIndex + rowSpan;

                    for (int i = emptyRowBlockEnd; i <= rowsCount; i++)
                    {
                        if (CheckOccupyEmptyRowBlock(occupied, emptyRowBlockStart, i))
                        {
                            emptyRowBlockEnd = i;
                            break;
                        }
                    }

                    // Process reverse
                    foreach (SmartTableLayoutDataItem dataItem in _dataItems)
                    {
                        // The item goes below the block, and every item starting inside the block
                        // moves up by the item's height. Example: wide item on row 1, A on row 2
                        // column 1, B on rows 2-3 column 2; the block is rows 2-3, A and B move to
                        // row 1, the item to row 3.
                        if (dataItem.Uid == item.Uid)
                        {
                            dataItem.RowIndex = rowIndex + emptyRowBlockEnd - emptyRowBlockStart + 1;
                        }
                        else if (dataItem.RowIndex >= emptyRowBlockStart &&
                                    dataItem.RowIndex <= emptyRowBlockEnd)
                        {
                            dataItem.RowIndex = rowIndex + dataItem.RowIndex - emptyRowBlockStart;
                        }
                    }
                }
            }

            // ------------ Move up ---------------
            if (direction == "up" && rowIndex > 1)
            {
                // Moving up needs a row above. A single-column item looks at the cell directly
                // above its first row, 0-based row rowIndex - 2.
                if (colSpan == 1)
                {
                    Guid upItemUid = occupied[rowIndex - 2, index - 1];

                    if (upItemUid != Guid.Empty)
                    {
                        SmartTableLayoutDataItem upItem = GetTableItem(upItemUid);

                        // Recalculate row index for upper neighbour
                        if (upItem.ColSpan == 1)
                        {
                            // Single-column neighbour above: the item takes its starting row and
                            // the neighbour moves down by the item's height. Example: neighbour on
                            // rows 1-2, item on row 3; the item moves to row 1 and the neighbour
                            // to rows 2-3.
                            item.RowIndex = upItem.RowIndex;
                            upItem.RowIndex = upItem.RowIndex + rowSpan;
                        }
                        else
                        {
                            // Check if empty position for up row block
                            int tempIndex = item.ItemIndex == 1 ? 2 : 1;

                            // tempIndex is the other column, 1-based; when it is empty along the
                            // item's rows, the wide neighbour can simply drop below the item.
                            bool isEmpyRowBlock = true;

                            for (int j = rowIndex; j < rowIndex + rowSpan; j++)
                            {
                                if (occupied[j - 1, tempIndex - 1] != Guid.Empty)
                                {
                                    isEmpyRowBlock = false;
                                    break;
                                }
                            }

                            // Process for feedback
                            if (isEmpyRowBlock)
                            {
                                item.RowIndex = upItem.RowIndex;
                                upItem.RowIndex += rowSpan;
                            }
                            else
                            {
                                // Check for insert position
                                int itemToEmptyRowBlock = 0;

                                // Otherwise the item is to sit directly above the wide neighbour;
                                // this counts the free rows in the item's column going up from the
                                // row just above that neighbour.
                                for (int j = upItem.RowIndex - 1; j >= 1; j--)
                                {
                                    if (occupied[j - 1, item.ItemIndex - 1] != Guid.Empty)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        itemToEmptyRowBlock++;
                                    }
                                }

                                // Shortfall of free rows, never negative; the cleanup below reuses
                                // it.
                                int increaseRowCount = Math.Max(0, rowSpan - itemToEmptyRowBlock);

                                if (itemToEmptyRowBlock >= rowSpan)
                                {
                                    item.RowIndex = upItem.RowIndex - item.RowSpan;
                                }
                                else
                                {
                                    // Pushes down every item from the wide neighbour's row on, the
                                    // neighbour and the moving item included, so the item's row is
                                    // then taken from the neighbour's new RowIndex.
                                    foreach (SmartTableLayoutDataItem dataItem in _dataItems)
                                    {
                                        if (dataItem.RowIndex >= upItem.RowIndex)
                                        {
                                            dataItem.RowIndex += increaseRowCount;
                                        }
                                    }

                                    item.RowIndex = upItem.RowIndex - item.RowSpan;
                                }

                                // Cleanup
                                for (int i = rowIndex + rowSpan - 1; i >= rowIndex; i--)
                                {
                                    // Blank rows left behind are closed as in the down move, but
                                    // the threshold adds increaseRowCount because items from the
                                    // neighbour onward were just pushed down by that much.
                                    if (occupied[i - 1, index == 1 ? 1 : 0] == Guid.Empty)
                                    {
                                        foreach (SmartTableLayoutDataItem dataItem in _dataItems)
                                        {
                                            if (dataItem.RowIndex > i + increaseRowCount)
                                            {
                                                dataItem.RowIndex = dataItem.RowIndex - 1;
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                    else// Empty space up cell
                    {
                        // Cell above is empty: the item moves up one row, and in a two-column
                        // matrix whose other column was empty on the item's old first row, every
                        // item starting below that row is pulled up one.
                        item.RowIndex = item.RowIndex - 1;

                        if (occupied.GetUpperBound(1) == 1)
                        {
                            if (occupied[rowIndex - 1, index == 1 ? 1 : 0] == Guid.Empty)
                            {
                                foreach (SmartTableLayoutDataItem dataItem in _dataItems)
                                {
                                    if (dataItem.RowIndex > rowIndex)
                                    {
                                        dataItem.RowIndex = dataItem.RowIndex - 1;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Check empty row block start
                    int emptyRowBlockStart = rowIndex - 1;
                    // Wide item moving up: the block is the run of rows directly above it, grown
                    // upward from row rowIndex - 1 until CheckOccupyEmptyRowBlock finds no item
                    // crossing its edges.
                    int emptyRowBlockEnd = rowIndex - 1;

                    for (int i = emptyRowBlockStart; i >= 1; i--)
                    {
                        if (CheckOccupyEmptyRowBlock(occupied, i, emptyRowBlockEnd))
                        {
                            emptyRowBlockStart = i;
                            break;
                        }
                    }

                    // Process reverse
                    foreach (SmartTableLayoutDataItem dataItem in _dataItems)
                    {
                        // The item takes the block's first row, and each item starting inside the
                        // block moves down by the item's height.
                        if (dataItem.Uid == item.Uid)
                        {
                            dataItem.RowIndex = emptyRowBlockStart;
                        }
                        else if (dataItem.RowIndex >= emptyRowBlockStart &&
                                 dataItem.RowIndex <= emptyRowBlockEnd)
                        {
                            dataItem.RowIndex = dataItem.RowIndex + item.RowSpan;
                        }
                    }
                }
            }

            // Every move, including one that changed nothing, ends by removing fully empty rows.
            this.ResizeSmartTableLayout();
        }


        /// <summary>
        /// Searchs for empty row block
        /// </summary>
        /// <param name="occupied"></param>
        /// <param name="xAxis"></param>
        /// <param name="yAxisMax"></param>
        /// <returns></returns>
        static int EmptyRowBlockStart(Guid[,] occupied, int xAxis, int yAxisMax)
        {
            // Walks column xAxis upward from the bottom row and returns the row after the lowest
            // occupied cell: with cells filled down to row 3 of 5 it returns 4. A fully empty
            // column gives 1, and yAxisMax of 0 also gives 1 since the loop never runs.
            int result = yAxisMax + 1;

            for (int i = yAxisMax; i > 0; i--)
            {
                if (occupied[i - 1, xAxis - 1] != Guid.Empty)
                {
                    result = i + 1;
                    break;
                }
                else if (i == 1)
                {
                    result = i;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks for occupy a empty row block.
        /// </summary>
        /// <param name="occupied"></param>
        /// <param name="first"></param>
        /// <param name="last"></param>
        /// <returns></returns>
        static bool CheckOccupyEmptyRowBlock(Guid[,] occupied, int first, int last)
        {
            // True when rows first..last are self-contained. In neither of the first two columns
            // may the block's first row hold the same value as the row above, or its last row the
            // same value as the row below. Edges at the table's top or bottom are not checked.
            bool result = true;

            // Check top border
            if (first > 1)
            {
                if (occupied[first - 1, 0] == occupied[first - 2, 0] || occupied[first - 1, 1] == occupied[first - 2, 1])
                {
                    result = false;
                }
            }

            // Check bottom border
            if (last < occupied.GetUpperBound(0) + 1)
            {
                if (occupied[last - 1, 0] == occupied[last, 0] || occupied[last - 1, 1] == occupied[last, 1])
                {
                    result = false;
                }
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Removes the item with the UID in the table.
        /// </summary>
        /// <param name="uid"></param>
        public void RemoveSmartTableLayoutItem(Guid uid)
        {
            // For an unknown uid, null is passed to List.Remove, which removes nothing, and rows
            // are still compacted.
            SmartTableLayoutDataItem item = GetTableItem(uid);

            _dataItems.Remove(item);

            this.ResizeSmartTableLayout();
        }

        private void ResizeSmartTableLayout()
        {
            // Compacts the layout: builds the matrix from current positions, then for each row
            // with no occupied cell, moves every item starting at or below it up one row. Example:
            // items on rows 1 and 3 with row 2 empty; the item on row 3 moves to row 2.
            int rowsCount = this.GetRowsCount();

            Guid[,] occupied = new Guid[rowsCount, _columnsCount];

            foreach (SmartTableLayoutDataItem dataItem in _dataItems)
            {
                for (int i = dataItem.RowIndex; i < dataItem.RowIndex + dataItem.RowSpan; i++)
                {
                    for (int j = dataItem.ItemIndex; j < dataItem.ItemIndex + dataItem.ColSpan; j++)
                    {
                        occupied[i - 1, j - 1] = dataItem.Uid;
                    }
                }
            }

            // The matrix is built once and not rebuilt between shifts, so each row's emptiness is
            // judged on the positions from before this pass.
            for (int i = 1; i <= rowsCount; i++)
            {
                bool emptyRowBlock = true;

                for (int j = 1; j <= _columnsCount; j++)
                {
                    if (occupied[i - 1, j - 1] != Guid.Empty)
                    {
                        emptyRowBlock = false;
                    }
                }

                if (emptyRowBlock)
                {
                    foreach (SmartTableLayoutDataItem dataItem in _dataItems)
                    {
                        if (dataItem.RowIndex >= i)
                        {
                            dataItem.RowIndex = dataItem.RowIndex - 1;
                        }
                    }
                }
            }
        }
    }
}
