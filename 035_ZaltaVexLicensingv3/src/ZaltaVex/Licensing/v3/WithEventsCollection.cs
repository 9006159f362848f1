/*
 * A CollectionBase that checks and announces every change. Its insert, remove, set and clear hooks
 * call AssertNotReadOnly and OnChanging before the list changes, and OnAdded and OnChanged after.
 * OnChanged raises the public Changed event and, through the explicit IChange.Changed, a
 * ChangeEventArgs by which an owning object hears of the change. MakeReadOnly sets the flag and
 * passes it down to IChange elements, after which every change throws SecureLicenseException.
 * These hooks fire only for changes made through CollectionBase's IList members.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Base of the runtime's collections. No copy holds it; written from its subclasses: a
    /// CollectionBase that raises Changing before and Changed after each change, reports changes
    /// as an IChange, and refuses changes once made read-only.
    /// </summary>
    [Serializable]
    public abstract class WithEventsCollection : CollectionBase, IChange
    {
        protected bool _isReadOnly;
        /// <summary>
        /// Both handler fields are NonSerialized so subscribers are not pulled into the serialized
        /// graph. After deserialization they are null until handlers are attached again.
        /// </summary>
        [NonSerialized]
        private CollectionEventHandler _changed;
        [NonSerialized]
        private ChangeEventHandler _bubble;

        public event CollectionEventHandler Changed
        {
            add { _changed += value; }
            remove { _changed -= value; }
        }

        event ChangeEventHandler IChange.Changed
        {
            add { _bubble += value; }
            remove { _bubble -= value; }
        }

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
        }

        public void MakeReadOnly()
        {
            MakeReadOnly(true);
        }

        /// <summary>
        /// Sets this collection's flag, then calls MakeReadOnly on each element that is an IChange;
        /// other elements are left as they are.
        /// </summary>
        protected virtual void MakeReadOnly(bool isReadOnly)
        {
            _isReadOnly = isReadOnly;
            foreach (object item in InnerList)
            {
                IChange change = item as IChange;
                if (change != null)
                {
                    change.MakeReadOnly();
                }
            }
        }

        protected void AssertNotReadOnly()
        {
            if (_isReadOnly)
            {
                throw new SecureLicenseException("E_ReadOnlyObject", GetType().Name);
            }
        }

        protected virtual void OnChanging(CollectionEventArgs e)
        {
        }

        protected virtual void OnAdded(CollectionEventArgs e)
        {
        }

        /// <summary>
        /// Changed subscribers are called first, then IChange subscribers with the same element and
        /// action.
        /// </summary>
        protected virtual void OnChanged(CollectionEventArgs e)
        {
            if (_changed != null)
            {
                _changed(this, e);
            }
            if (_bubble != null)
            {
                _bubble(this, new ChangeEventArgs(null, this, e.Element, e.Action));
            }
        }

        protected override void OnInsert(int index, object value)
        {
            // Throwing here, before CollectionBase touches the list, leaves the list unchanged.
            AssertNotReadOnly();
            OnChanging(new CollectionEventArgs(CollectionChangeAction.Add, value));
        }

        protected override void OnInsertComplete(int index, object value)
        {
            CollectionEventArgs e = new CollectionEventArgs(CollectionChangeAction.Add, value);
            OnAdded(e);
            OnChanged(e);
        }

        protected override void OnRemove(int index, object value)
        {
            AssertNotReadOnly();
            OnChanging(new CollectionEventArgs(CollectionChangeAction.Remove, value));
        }

        protected override void OnRemoveComplete(int index, object value)
        {
            OnChanged(new CollectionEventArgs(CollectionChangeAction.Remove, value));
        }

        /// <summary>
        /// A replacement is announced as a Remove of the old value followed by an Add of the new
        /// one, both before and after the change.
        /// </summary>
        protected override void OnSet(int index, object oldValue, object newValue)
        {
            AssertNotReadOnly();
            OnChanging(new CollectionEventArgs(CollectionChangeAction.Remove, oldValue));
            OnChanging(new CollectionEventArgs(CollectionChangeAction.Add, newValue));
        }

        protected override void OnSetComplete(int index, object oldValue, object newValue)
        {
            OnChanged(new CollectionEventArgs(CollectionChangeAction.Remove, oldValue));
            CollectionEventArgs e = new CollectionEventArgs(CollectionChangeAction.Add, newValue);
            OnAdded(e);
            OnChanged(e);
        }

        protected override void OnClear()
        {
            // No element is changing (UriCollection checks each element that is added or set).
            AssertNotReadOnly();
        }

        protected override void OnClearComplete()
        {
            // A clear is reported once as Refresh with no element, and OnAdded is not called.
            OnChanged(new CollectionEventArgs(CollectionChangeAction.Refresh, null));
        }
    }
}
