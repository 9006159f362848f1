/*
 * Holds named values in a case-insensitive table and raises Changed after each SetItem, unless
 * updates are suspended. Subclasses read through FindValue, which falls back to a list of parent
 * names, and load and save their items with ReadFromXml and WriteToXml. SuspendUpdates and
 * ResumeUpdates are meant to be paired, and the ResumeUpdates call that brings the count back to
 * zero sends one Refresh event. MakeReadOnly cannot be undone; afterwards SetItem and Clear throw.
 */
#region using directives

using System;
using System.Collections;
using System.ComponentModel;
using System.Xml;
using System.Threading;

#endregion

namespace ZaltaVex.Licensing.v3 {
	[Serializable]
	internal abstract class Bag : IChange {
		#region Member variables
		private bool _isReadOnly = false;
		private string _name;
		private int _suspendUpdates = 0;
		private ChangeHandler _changed;
		#endregion Member variables

		#region IChange
		/// <summary>
		/// Handlers are combined and swapped in with a compare-exchange retry loop, so two threads
		/// subscribing at once don't overwrite each other and no lock is taken.
		/// </summary>
		public event ChangeHandler Changed {
			add {
				ChangeHandler prevHandler;
				ChangeHandler newHandler;
				do {
					prevHandler = _changed; 
					newHandler = (ChangeHandler)System.Delegate.Combine(prevHandler, value);
				} while (Interlocked.CompareExchange(ref _changed, newHandler, prevHandler) != prevHandler);
			}
			remove {
				ChangeHandler prevHandler;
				ChangeHandler newHandler;
				do {
					prevHandler = _changed; 
					newHandler = (ChangeHandler)Delegate.Remove(prevHandler, value);
				} while (Interlocked.CompareExchange(ref _changed, newHandler, prevHandler) != prevHandler);
			}
		}
		private void OnChanged(ChangeEventArgs e) {
			// While any SuspendUpdates call is still unmatched, events are dropped rather than
			// queued.
			if (_suspendUpdates > 0) return;
			if (_changed != null) _changed(this, e);
		}
		#endregion IChange

		#region Constructors
		/// <summary>
		/// Keys compare case-insensitively, so "base" and "Base" name the same entry.
		/// </summary>
		private Hashtable _items = new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
		protected Bag(string name) {
			_name = name;
		}
		#endregion Constructors

		#region Properties
		public IDictionary Items {
			get {return _items;}
		}
		#endregion Properties

		#region Methods
		#region Get Methods
		/// <summary>
		/// Returns the value stored under name, else the first non-null value among the inherit
		/// names in order; e.g. FindValue("A", "B", "C") with only C stored returns C's value.
		/// </summary>
		protected virtual object FindValue(string name, params string[] inherit) {
			object val = _items[name];
			if (val != null) return val;
			if (inherit == null) return null;
			foreach (string parent in inherit) {
				if (val == null && inherit != null && inherit.Length > 0) val = _items[parent];
				if (val != null) return val;
			}
			return null;
		}
		#endregion Get Methods

		#region Set Methods
		protected void SetItem(string name, object val) {
			ThrowIfReadOnly();

			// Null removes the key instead of storing null, so later lookups fall through to the
			// inherited names.
			if (val == null) _items.Remove(name);
			else _items[name] = val;
			OnChanged(new ChangeEventArgs(null, this, name, CollectionChangeAction.Add));
		}

		public void Clear() {
			ThrowIfReadOnly();
			_items.Clear();
		}

		protected void ThrowIfReadOnly() {
			if (_isReadOnly) {throw new InvalidOperationException(ResourceStrings.Format("E_ReadOnlyObject", _name + " Bag"));}
		}
		#endregion Set Methods

		public void MakeReadOnly() {
			_isReadOnly = true;
		}

		#region WriteToXml
		internal virtual bool HasItems() {return Items.Count > 0;}
		internal abstract bool WriteToXml(XmlWriter writer, LicenseSigner signing);
		#endregion WriteToXml
		#region ReadFromXml
		internal abstract bool ReadFromXml(XmlReader reader);
		#endregion ReadFromXml

		public void SuspendUpdates() {
			Interlocked.Increment(ref _suspendUpdates);
		}

		public void ResumeUpdates() {
			int val = Interlocked.Decrement(ref _suspendUpdates);
			// A result below zero means more resumes than suspends.
			if (val < 0) { throw new InvalidOperationException(ResourceStrings.Format("E_UnbalancedUpdate")); }
			if (val == 0) {OnChanged(new ChangeEventArgs(null, this, "[ALL]", CollectionChangeAction.Refresh));}
		}
		#endregion Methods
	}
}
