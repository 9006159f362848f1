/*
 * Holds named values in a case-insensitive table that subclasses expose through typed indexers and
 * persist to XML. Writes go through SetItem, which checks the read-only flag and raises Changed.
 * BeginUpdate and EndUpdate nest: events are muted while the count is above zero, and one Refresh
 * event is raised when the count returns to zero.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal abstract class Bag : IChange
	{
		/// <summary>
		/// Keys are compared case-insensitively, so "Base" and "base" name the same entry.
		/// </summary>
		private Hashtable _items = new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());

		private bool _isReadOnly;

		private string _name;

		/// <summary>
		/// Depth of open BeginUpdate calls; Changed is muted while this is above zero.
		/// </summary>
		private int _suspendUpdates;

		public IDictionary Dictionary => _items;

		public event ItemEventHandler Changed;

		protected Bag(string name)
		{
			_name = name;
		}

		/// <summary>
		/// Returns the first non-null value among name and then each inherit name in order; with
		/// only "C" set, GetValue("A", "B", "C") returns C's value, and null if none is set.
		/// </summary>
		protected virtual object GetValue(string name, params string[] inherit)
		{
			object obj = _items[name];
			if (obj == null && inherit != null)
			{
				string[] array = inherit;
				foreach (string name2 in array)
				{
					obj = _items[name2];
					if (obj != null)
					{
						break;
					}
				}
			}
			return obj;
		}

		/// <summary>
		/// A null value removes the key, so stored values are never null; both paths raise an Add
		/// event.
		/// </summary>
		protected void SetItem(string name, object val)
		{
			EnsureWritable();
			if (val != null)
			{
				_items[name] = val;
			}
			else
			{
				_items.Remove(name);
			}
			OnChange(new CollectionChangeEventArgs(null, this, name, CollectionChangeAction.Add));
		}

		/// <summary>
		/// Clears without raising Changed.
		/// </summary>
		public void Clear()
		{
			EnsureWritable();
			_items.Clear();
		}

		private void OnChange(CollectionChangeEventArgs args)
		{
			if (_suspendUpdates <= 0 && this.Changed != null)
			{
				this.Changed(this, args);
			}
		}

		protected void EnsureWritable()
		{
			if (_isReadOnly)
			{
				throw new InvalidOperationException(LicenseLog.Format("E_ReadOnlyObject", _name + " Bag"));
			}
		}

		public void MakeReadOnly()
		{
			_isReadOnly = true;
		}

		internal virtual bool HasItems()
		{
			return Dictionary.Count > 0;
		}

		public void BeginUpdate()
		{
			Interlocked.Increment(ref _suspendUpdates);
		}

		/// <summary>
		/// Once the count returns to zero, a single Refresh event with key "[ALL]" stands in for
		/// the muted events; an extra EndUpdate throws.
		/// </summary>
		public void EndUpdate()
		{
			int num = Interlocked.Decrement(ref _suspendUpdates);
			if (num < 0)
			{
				throw new InvalidOperationException(LicenseLog.Format("E_UnbalancedUpdate"));
			}
			if (num == 0)
			{
				OnChange(new CollectionChangeEventArgs(null, this, "[ALL]", CollectionChangeAction.Refresh));
			}
		}

		internal abstract bool WriteXml(XmlWriter writer, SyncState state);

		internal abstract bool ReadXml(XmlReader reader);
	}
}
