using System;

namespace Prirador.BusinessFoundation
{
    /// <summary>
    /// Provides data for TableItemCreated and TableItemDataBound events.
    /// </summary>
    public class SmartTableLayoutItemEventArgs : EventArgs
    {
        #region Attributes

        private SmartTableLayoutItem _TableLayoutItem;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the item that was created or data-bound.
        /// </summary>
        public SmartTableLayoutItem Item
        {
            get { return _TableLayoutItem; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the TableItemEventArgs.
        /// </summary>
        /// <param name="item"></param>
        public SmartTableLayoutItemEventArgs(SmartTableLayoutItem item)
        {
            this._TableLayoutItem = item;
        }

        #endregion
    }
}
