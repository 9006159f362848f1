using System;

namespace Prirador.BusinessFoundation
{  
    /// <summary>
    /// Represents an item in a SmartTableLayout.
    /// </summary>
    [Serializable]
    public class SmartTableLayoutDataItem
    {
        /// <summary>
        /// Positions are 1-based. ItemIndex is the starting column, not the place in a list.
        /// </summary>
        private Guid _uid;
        private int _itemIndex;

        private int _rowIndex;
        private int _rowSpan;
        private int _colSpan;
        private string _title = string.Empty;

        /// <summary>
        /// Gets the unique identifier of the item.
        /// </summary>
        public Guid Uid
        {
            get { return _uid; }
            set { _uid = value; }
        }

        /// <summary>
        /// Title of the item.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// Gets the index of this item in the Items collection.
        /// </summary>
        public int ItemIndex
        {
            get { return _itemIndex; }
            set { _itemIndex = value; }
        }

        /// <summary>
        /// Start row index
        /// </summary>
        public int RowIndex
        {
            get { return _rowIndex; }
            set { _rowIndex = value; }
        }

        /// <summary>
        /// Row span
        /// </summary>
        public int RowSpan
        {
            get { return _rowSpan; }
            set { _rowSpan = value; }
        }

        /// <summary>
        /// Col span.
        /// </summary>
        public int ColSpan
        {
            get { return _colSpan; }
            set { _colSpan = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SmartTableLayoutDataItem() { }

        /// <summary>
        /// Initializes a new instance of the SmartTableLayoutDataItem.
        /// </summary>
        public SmartTableLayoutDataItem(int rowIndex, int itemIndex, int rowSpan, int colSpan)
        {
            // Generate a unique identifier
            _uid = Guid.NewGuid();
            _rowIndex = rowIndex;
            _itemIndex = itemIndex;
            _rowSpan = rowSpan;
            _colSpan = colSpan;
        }

        /// <summary>
        /// Initializes a new instance of the SmartTableLayoutDataItem.
        /// </summary>
        public SmartTableLayoutDataItem(int rowIndex, int itemIndex, int rowSpan, int colSpan, string title)
        {
            // Generate a unique identifier
            _uid = Guid.NewGuid();
            _rowIndex = rowIndex;
            _itemIndex = itemIndex;
            _rowSpan = rowSpan;
            _colSpan = colSpan;

            _title = title;
        }
    }
}
