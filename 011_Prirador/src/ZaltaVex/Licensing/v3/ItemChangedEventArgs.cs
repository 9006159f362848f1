/*
 * Carries the details of one change: which member changed, the element involved, an optional
 * second element and a CollectionChangeAction, plus a per-instance stack that callers can push to
 * and pop from.
 */
using ZaltaVex.Licensing.v3;
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;
using System.ComponentModel;
using System.Collections;

namespace ZaltaVex.Licensing.v3
{
    class ItemChangedEventArgs : EventArgs
    {
        string memberName;
        object element;
        object secondaryElement;
        CollectionChangeAction changeAction;
                /// <summary>
                /// Each instance gets its own empty non-generic Stack, whose entries come back
                /// last-in, first-out.
                /// </summary>
                Stack history = new Stack();

        /// <summary>
        /// Leaves SecondaryElement null and ChangeAction at its zero default, so this form carries
        /// no add, remove or refresh kind.
        /// </summary>
        public ItemChangedEventArgs(string memberName, object element)
        {
            this.memberName = memberName;
            this.element = element;
        }

        public ItemChangedEventArgs(string memberName, object element, object secondaryElement, CollectionChangeAction changeAction)
        {
            this.memberName = memberName;
            this.element = element;
            this.secondaryElement = secondaryElement;
            this.changeAction = changeAction;
        }

        /// <summary>
        /// All four values stay settable after construction, so any code holding this object can
        /// overwrite them.
        /// </summary>
        public string MemberName
        {
            get { return memberName; }
            set { memberName = value; }
        }
        public object Element
        {
            get
            {
                return element;
            }
            set
            {
                element = value;
            }
        }
        public object SecondaryElement
        {
            get
            {
                return secondaryElement;
            }
            set
            {
                secondaryElement = value;
            }
        }
        public CollectionChangeAction ChangeAction
        {
            get
            {
                return changeAction;
            }
            set
            {
                changeAction = value;
            }
        }

        /// <summary>
        /// Only the reference is fixed, and callers still push and pop entries on the stack.
        /// </summary>
        public Stack History
        {
            get
            {
                return history;
            }
        }

    }
}
