using System.Web.UI.WebControls;
using System;
using System.Web.UI;

namespace Prirador.BusinessFoundation
{
    /// <summary>
    /// Represents a item in the TableLayout control
    /// </summary>
    public class SmartTableLayoutItem : Control, IDataItemContainer, INamingContainer
    {
        #region Attributes

        private int _itemIndex;
        private Guid _uid;
        private object _dataItem;
        private string _title = string.Empty;

        #endregion

        #region Constructors

        /// <summary>
        /// Table layout item.
        /// </summary>
        /// <param name="itemIndex"></param>
        /// <param name="uid"></param>
        public SmartTableLayoutItem(int itemIndex, Guid uid)
        {
            _itemIndex = itemIndex;
            _uid = uid;
        }

        /// <summary>
        /// Table layout item.
        /// </summary>
        /// <param name="itemIndex"></param>
        /// <param name="uid"></param>
        /// <param name="title"></param>
        public SmartTableLayoutItem(int itemIndex, Guid uid, string title)
        {
            _itemIndex = itemIndex;
            _uid = uid;

            _title = title;
        }

        #endregion

        #region Properties

        #region ItemIndex

        /// <summary>
        /// Gets the index of the item within the control's Items collection.
        /// </summary>
        public virtual int ItemIndex
        {
            get { return _itemIndex; }
        }

        #endregion

        #region UID

        /// <summary>
        /// Gets the unique identifier of the item.
        /// </summary>
        public Guid Uid
        {
            get { return _uid; }
        }

        #endregion

        #region DataItem

        /// <summary>
        /// Gets or sets the data item that is to bind the container.
        /// </summary>
        public virtual object DataItem
        {
            get { return _dataItem; }
            set { _dataItem = value; }
        }

        #endregion

        #region Title

        /// <summary>
        /// Read-only. It is set only through the constructor that takes a title; the other
        /// constructor leaves it empty.
        /// </summary>
        public string Title
        {
            get { return _title; }
        }

        #endregion

        #region IDataItemContainer.DataItemIndex

        /// <summary>
        /// Both data indexes report the order in which the item was created, which is not its
        /// column.
        /// </summary>
        int IDataItemContainer.DataItemIndex
        {
            get { return ItemIndex; }
        }

        #endregion

        #region IDataItemContainer.DisplayIndex

        int IDataItemContainer.DisplayIndex
        {
            get { return ItemIndex; }
        }

        #endregion

        #endregion
    }
}
