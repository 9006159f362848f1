/*
 * Carries the new TableLayoutItem to ItemCreated handlers, after it joins its cell and before
 * DataBind runs.
 */
using System;
namespace Prirador.BusinessFoundation
{
    public class TableLayoutItemEventArgs : EventArgs
    {
        private TableLayoutItem item;
        public TableLayoutItem Item
        {
            get
            {
                return item;
            }
        }

        public TableLayoutItemEventArgs(TableLayoutItem item)
        {
            this.item = item;
        }
    }
}
