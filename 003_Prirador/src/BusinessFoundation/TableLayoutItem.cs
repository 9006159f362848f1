/*
 * Naming container for one placed item, carrying its index, Uid, Title and, during binding, its
 * DataItem. Through IDataItemContainer, template binding expressions can reach DataItem, and both
 * DataItemIndex and DisplayIndex report ItemIndex.
 */
using System;
using System.Web.UI;
namespace Prirador.BusinessFoundation
{
    public class TableLayoutItem : Control, IDataItemContainer, INamingContainer
    {
        private int _itemIndex;
        private Guid _uid;
        private string _title = String.Empty;
        private Object _dataItem;
        /// <summary>
        /// Title stays empty with this overload.
        /// </summary>
        public TableLayoutItem(int itemIndex, Guid uid)
        {
            _itemIndex = itemIndex;
            _uid = uid;
        }

        public TableLayoutItem(int itemIndex, Guid uid, string title)
        {
            _itemIndex = itemIndex;
            _uid = uid;
            _title = title;
        }

        public virtual int ItemIndex
        {
            get { return _itemIndex; }
        }

        public Guid Uid
        {
            get { return _uid; }
        }

        public string Title
        {
            get { return _title; }
        }

        public virtual Object DataItem
        {
            get { return _dataItem; }
            set { _dataItem = value; }
        }

        int IDataItemContainer.DataItemIndex
        {
            get { return ItemIndex; }
        }

        int IDataItemContainer.DisplayIndex
        {
            get { return ItemIndex; }
        }
    }
}
