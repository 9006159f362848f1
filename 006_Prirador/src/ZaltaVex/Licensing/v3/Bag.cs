using Bind = ZaltaVex.Licensing.v3.ChangeEventHandler;
using BindArgs = ZaltaVex.Licensing.v3.ChangeEventArgs;
using Signing = ZaltaVex.Licensing.v3.LicenseSaveType;
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing.Design;
using System.Xml;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Keyed store behind the colour, image and property collections. Keys ignore case, so "Base"
	/// and "base" are the same entry.
	/// </summary>
	[Serializable]
    public abstract class Bag : IChange
	{
		#region Events
		/// <summary>
		/// Indicates that the internal contents of this bag have changed.
		/// </summary>
		public event Bind Changed;
		void OnChanged(BindArgs e)
		{
			// While an update is open, changes are dropped instead of queued; EndUpdate sends a
			// single refresh.
			if(_suspendUpdates > 0) return;

			if(Changed != null) Changed(this, e);
		}
		#endregion
		
		#region Variables
		bool _isReadOnly;
		/// <summary>
		/// The name of this Bag.
		/// </summary>
		string _name;
		/// <summary>
		/// Lookups and compares are both case-insensitive; the two must agree or equal keys could
		/// hash apart.
		/// </summary>
		readonly Hashtable _items = new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
		int _suspendUpdates;
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the Bag class that holds objects with the specified tag name.
		/// </summary>
		protected Bag(string name)
		{
			_name = name;
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gets the internal collection that stores this object's values as an <see cref="IDictionary"/>.
		/// </summary>
		public IDictionary Dictionary
		{
			get {return _items;}
		}
		#endregion
		#region Methods
		/// <summary>
		/// Retrieves the specified value from the bag.  If the value is not found in the collection, and an enumerable <see cref="Array"/>
		/// of inherited keys is provided, the array is searched in order for a value.
		/// </summary>
		/// <param name="name">The key to search for in the bag.</param>
		/// <param name="inherit">An enumerable <see cref="Array"/> of strings that will inherit values.  Search the collection in order for a value.</param>
		/// <returns></returns>
		protected virtual object GetCore(string name, params string[] inherit)
		{
			// Looks up the name first, then each inherited key in order; null means none of them
			// holds a value.
			object c = _items[name];

			if(c != null) return c;
			if(inherit != null)
			{
				foreach(string tag in inherit)
				{
					c = _items[tag];
					if(c != null) return c;
				}
			}
			return c;
		}
		/// <summary>
		/// Sets the specified key to the specified value.
		/// </summary>
		protected void SetCore(string name, object value)
		{
			CheckReadOnly();
			// Setting null removes the key, so an entry never holds null.
			if(value == null) _items.Remove(name);
			else _items[name] = value;

			// Add is reported for removals and replacements too.
			OnChanged(new BindArgs(null, this, name, CollectionChangeAction.Add));
		}
		/// <summary>
		/// Clears all information contained in the bag.
		/// </summary>
		public void Clear()
		{
			// Clear raises no Changed event.
			CheckReadOnly();
			_items.Clear();
		}
		/// <summary>
		/// Determines if the current object is read only and if an exception should be thrown.
		/// </summary>
		protected void CheckReadOnly()
		{
			if (_isReadOnly)
			{
				string message = "E_ReadOnlyObject";
				throw new InvalidOperationException(SR.GetString(message, this._name + " Bag"));
			}
		}

        public void MakeReadOnly()
        {
            this._isReadOnly = true;
        }

        internal virtual bool GetNeedsSerialized()
        {
            return this.Dictionary.Count > 0;
        }

		abstract internal bool WriteToXml(XmlWriter writer, Signing signing);

		/// <summary>
		/// Implementations are expected to read the element the reader is on and leave the reader
		/// past it.
		/// </summary>
		abstract internal bool ReadFromXml(XmlReader reader);

		public void BeginUpdate()
		{
			System.Threading.Interlocked.Increment(ref _suspendUpdates);
		}
		public void EndUpdate()
		{
			int count = System.Threading.Interlocked.Decrement(ref _suspendUpdates);
			if(count < 0)
				throw new InvalidOperationException(SR.GetString("E_UnbalancedUpdate"));
			if(count == 0)
				OnChanged(new BindArgs(null, this, "[ALL]", CollectionChangeAction.Refresh));
		}
		#endregion
	}
}
