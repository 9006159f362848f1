/*
 * Serializable record for one item placed by TableLayout, which reads its Uid, Title, RowIndex,
 * CellIndex and ItemIndex by name. RowIndex and CellIndex are 1-based row and cell positions, and
 * ItemIndex orders items inside one cell. The parameterized constructors give each item a fresh
 * Guid, and Title defaults to empty.
 */
using System;
namespace Prirador.BusinessFoundation
{
    [Serializable]
    public class TableLayoutDataItem
    {
        /// <summary>
        /// Leaves Uid as Guid.Empty and every index at 0, which TableLayout treats as out of range
        /// until set.
        /// </summary>
        public TableLayoutDataItem()
        {

        }

        public TableLayoutDataItem(int rowIndex, int celIndex, int itemIndex)
        {
            this._uid = Guid.NewGuid();
            this._rowIndex = rowIndex;
            this._cellIndex = celIndex;
            this._itemIndex = itemIndex;
        }

        public TableLayoutDataItem(int rowIndex, int celIndex, int itemIndex, string title)
        {
            this._uid = Guid.NewGuid();
            this._title = title;
            this._rowIndex = rowIndex;
            this._cellIndex = celIndex;
            this._itemIndex = itemIndex;
        }

        private Guid _uid;
        private string _title = String.Empty;
        private int _itemIndex;
        public Guid Uid
        {
            get { return _uid; }
            set { _uid = value; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public int ItemIndex
        {
            get { return _itemIndex; }
            set { _itemIndex = value; }
        }

        private int _rowIndex;
        public int RowIndex
        {
            get { return _rowIndex; }
            set { _rowIndex = value; }
        }

        private int _cellIndex;
        public int CellIndex
        {
            get { return _cellIndex; }
            set { _cellIndex = value; }
        }
    }
}
