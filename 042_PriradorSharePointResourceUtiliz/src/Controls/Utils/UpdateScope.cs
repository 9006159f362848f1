namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Utils
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Written from its callers (the Gantt model, collections, bars and dependency lines): while a scope
    /// is open, update requests are collected, one per item, and delivered when the outermost scope
    /// closes; outside a scope they are delivered at once. An item asked twice with different tags, or
    /// asked for a total update, gets one TotalUpdate.
    /// </summary>
    internal sealed class UpdateScope : IDisposable
    {
        private static readonly object Total = new object();
        [ThreadStatic] private static int depth;
        [ThreadStatic] private static List<IBindableItem> order;
        [ThreadStatic] private static Dictionary<IBindableItem, object> tags;

        public UpdateScope()
        {
            depth++;
        }

        public void Dispose()
        {
            if (--depth > 0)
                return;
            depth++;
            try
            {
                while (order != null && order.Count > 0)
                {
                    List<IBindableItem> items = order;
                    Dictionary<IBindableItem, object> pending = tags;
                    order = null;
                    tags = null;
                    foreach (IBindableItem item in items)
                        Deliver(item, pending[item]);
                }
            }
            finally
            {
                depth--;
            }
        }

        public static void RequestUpdate(object item, object tag)
        {
            Request((IBindableItem)item, tag);
        }

        public static void TotalUpdate(object item, object tag)
        {
            Request((IBindableItem)item, Total);
        }

        /// <summary>Drops what is pending for an item that goes away.</summary>
        public static void SafeDispose(object item)
        {
            var bindable = (IBindableItem)item;
            if (tags != null && tags.Remove(bindable))
                order.Remove(bindable);
        }

        private static void Request(IBindableItem item, object tag)
        {
            if (depth == 0)
            {
                Deliver(item, tag);
                return;
            }
            if (tags == null)
            {
                tags = new Dictionary<IBindableItem, object>();
                order = new List<IBindableItem>();
            }
            object pending;
            if (!tags.TryGetValue(item, out pending))
            {
                tags[item] = tag;
                order.Add(item);
            }
            else if (!Equals(pending, tag))
            {
                tags[item] = Total;
            }
        }

        private static void Deliver(IBindableItem item, object tag)
        {
            if (tag == Total)
                item.TotalUpdate();
            else
                item.PartialUpdate(tag);
        }
    }
}
