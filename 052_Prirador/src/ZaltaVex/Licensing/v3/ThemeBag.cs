using System;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Represents a base class for collections in a <see cref="SuperFormTheme"/> object.
	/// </summary>
	[Serializable]
	abstract class ThemeBag : IChange
	{
		bool _isReadOnly;
		string _name;
		int _suspendUpdates;

		/// <summary>
		/// Raised when the collection is changed.
		/// </summary>
		public event StatusHandler BagChanged;

		/// <summary>
		/// Raises the <see cref="BagChanged"/> event.
		/// </summary>
		/// <param name="e">A <see cref="ChangeEventArgs"/> info data packet.</param>
		private void OnBagChanged(ChangeEventArgs e)
		{
			// Changes made while suspended are not queued. Listeners get only the single "[ALL]"
			// Refresh raised by ResumeUpdates.
			if (_suspendUpdates > 0) return;
			if (BagChanged != null) BagChanged(this, e);
		}

		/// <summary>
		/// Keys ignore case, so "Base" and "base" name one entry.
		/// </summary>
		private System.Collections.Hashtable _items = new System.Collections.Hashtable(
			new System.Collections.CaseInsensitiveHashCodeProvider(),
			new System.Collections.CaseInsensitiveComparer());

		/// <summary>
		/// Initializes the <see cref="ThemeBag"/> instance.
		/// </summary>
		protected ThemeBag(string name)
		{
			_name = name;
		}

		/// <summary>
		/// Gets the underlying dictionary object used to implement the collection.
		/// </summary>
		public System.Collections.IDictionary Dictionary { get { return _items; } }

		/// <summary>
		/// Gets a value associated with a specific name.
		/// </summary>
		protected virtual object FindValue(string name, params string[] inherit)
		{
			// Looks up the name first, then each inherit name in order. Returns null when none is
			// stored.
			object val = _items[name];
			if (val != null) return val;

			if (inherit != null)
			{
				foreach (string inheritName in inherit)
				{
					val = _items[inheritName];
					if (val != null) return val;
				}
			}
			return val;
		}

		/// <summary>
		/// Sets a value associated with a specific name.
		/// </summary>
		/// <remarks>Changing a value raises the <see cref="BagChanged"/> event.</remarks>
		protected void SetValue(string name, object value)
		{
			EnsureWritable();
			// A null value removes the entry. Even then the event reports
			// CollectionChangeAction.Add.
			if (value == null) _items.Remove(name);
			else _items[name] = value;
			OnBagChanged(new ChangeEventArgs(null, this, name, System.ComponentModel.CollectionChangeAction.Add));
		}

		/// <summary>
		/// Removes all elements in the collection.
		/// </summary>
		public void Clear()
		{
			EnsureWritable();
			// Raises no BagChanged.
			_items.Clear();
		}

		/// <summary>
		/// Throws if the collection is read-only.
		/// </summary>
		protected void EnsureWritable()
		{
			if (_isReadOnly)
				throw new System.InvalidOperationException(ResourceStrings.GetString("E_ReadOnlyObject", _name + " Bag"));
		}

		/// <summary>
		/// Prevents changes to the collection.	
		/// </summary>
		public void Commit()
		{
			// One-way: nothing shown clears the flag again.
			_isReadOnly = true;
		}

		/// <summary>
		/// Gets a value indicating whether the collection contains values.
		/// </summary>
		internal virtual bool HasItems()
		{
			return Dictionary.Count > 0;
		}

		/// <summary>
		/// Prevents the <see cref="BagChanged"/> event from being raised to allow performing updates without causing multiple broadcasts.
		/// </summary>
		public void SuspendUpdates()
		{
			// A counter, so suspensions nest. Each call needs a matching ResumeUpdates.
			System.Threading.Interlocked.Increment(ref _suspendUpdates);
		}

		/// <summary>
		/// Causes the <see cref="BagChanged"/> event to be raised with <see cref="CollectionChangeAction.Refresh"/>.
		/// </summary>
		public void ResumeUpdates()
		{
			int val = System.Threading.Interlocked.Decrement(ref _suspendUpdates);
			if (val < 0) throw new System.InvalidOperationException(ResourceStrings.GetString("E_UnbalancedUpdate"));
			else if (val == 0)
				OnBagChanged(new ChangeEventArgs(null, this, "[ALL]", System.ComponentModel.CollectionChangeAction.Refresh));
		}

		internal abstract bool WriteSection(System.Xml.XmlWriter writer, SaveMode options);
		internal abstract bool ReadSection(System.Xml.XmlReader reader);
	}
}
