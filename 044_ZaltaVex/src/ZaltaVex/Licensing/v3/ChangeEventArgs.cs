/*
 * Carries the details of one change notification: a name, the element involved and, for collection
 * changes, the affected item and the kind of change. The two constructors cover plain and
 * collection changes. Each instance gets its own empty Stack, and BubbleStack always returns that
 * same object, so callers push and pop on it in place.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZaltaVex.Licensing.v3
{

    public class ChangeEventArgs : EventArgs
    {
        private string _name;
        private object _element;
        private object _collectionItem;
        private CollectionChangeAction _collectionAction;
        private Stack _bubbleStack = new Stack();


        /// <summary>
        /// The collection item stays null and CollectionAction keeps the enum default 0, which is
        /// none of Add, Remove or Refresh.
        /// </summary>
        public ChangeEventArgs(string name, object element)
        {
            _name = name;
            _element = element;
        }

        public ChangeEventArgs(string name, object element, object item, CollectionChangeAction action)
        {
            _name = name;
            _element = element;
            _collectionItem = item;
            _collectionAction = action;
        }

        public string Name 
        {
            get { return _name; }
            set { _name = value; }
        }

        public object Element 
        {
            get { return _element; }
            set { _element = value; }
        }

        public object CollectionItem 
        {
            get { return _collectionItem; }
            set { _collectionItem = value; }
        }

        public CollectionChangeAction CollectionAction 
        {
            get { return _collectionAction; }
            set { _collectionAction = value; }
        }

        /// <summary>
        /// Has no setter, so the stack created with the instance can't be swapped out; only its
        /// contents change.
        /// </summary>
        public Stack BubbleStack
        {
            get {return _bubbleStack;}
        }
    }

}
