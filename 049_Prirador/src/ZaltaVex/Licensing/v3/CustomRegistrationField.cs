/*
 * Holds one custom registration field's name, display name, field type and custom type name, and
 * raises Changed with a property name whenever a setter actually alters a value. Once MakeReadOnly
 * is called through the IChange interface, every setter throws before comparing, so a locked field
 * cannot be edited. Listeners are notified only after the new value has been stored.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal sealed class CustomRegistrationField : IChange
	{
		/// <summary>
		/// Backing delegate for Changed; add and remove update it with a compare-and-swap loop so
		/// concurrent subscriptions are not lost.
		/// </summary>
		private ChangeHandler _changed;
		private string _name;

		private string _displayName;

		private CustomFieldType _fieldType;

		private string _customTypeName;

		private bool _isReadOnly;

		public event ChangeHandler Changed
		{
			add
			{
				ChangeHandler obj = _changed;
				ChangeHandler comparand;
				do
				{
					comparand = obj;
					// Builds the new list from the snapshot and publishes it only if _changed
					// still equals that snapshot; otherwise the loop retries with the value
					// another thread stored.
					ChangeHandler value2 = (ChangeHandler)Delegate.Combine(comparand, value);
					obj = System.Threading.Interlocked.CompareExchange(ref _changed, value2, comparand);
				}
				while (obj != comparand);
			}
			remove
			{
				ChangeHandler obj = _changed;
				ChangeHandler comparand;
				do
				{
					comparand = obj;
					ChangeHandler value2 = (ChangeHandler)Delegate.Remove(comparand, value);
					obj = System.Threading.Interlocked.CompareExchange(ref _changed, value2, comparand);
				}
				while (obj != comparand);
			}
		}

		private void OnChanged(ChangeEventArgs e)
		{
			// Copying to a local first means an unsubscribe between the null check and the call
			// cannot cause a null invocation.
			ChangeHandler obj = this._changed;
			obj?.Invoke(this, e);
		}

		/// <summary>
		/// Leaves every field at its default, so ToString falls back to the base implementation
		/// until a name is set.
		/// </summary>
		public CustomRegistrationField()
		{
		}

		public CustomRegistrationField(string name, string displayName, CustomFieldType type, string customTypeName)
		{
			_name = name;
			_displayName = displayName;
			_fieldType = type;
			_customTypeName = customTypeName;
		}

		public string FieldName
		{
			get
			{
				return _name;
			}
			set
			{
				// The read-only check runs before the equality test, so even assigning the current
				// value throws once the field is locked.
				CheckIfReadOnly();
				if (!(_name != value))
				{
					return;
				}
				_name = value;
				// Listeners receive "Name" as the changed property, not "FieldName".
				OnChanged(new ChangeEventArgs("Name", this));
			}
		}

		public string DisplayName
		{
			get
			{
				return _displayName;
			}
			set
			{
				CheckIfReadOnly();
				if (!(_displayName != value))
				{
					return;
				}
				_displayName = value;
				OnChanged(new ChangeEventArgs("DisplayName", this));
			}
		}

		public CustomFieldType FieldType
		{
			get
			{
				return _fieldType;
			}
			set
			{
				CheckIfReadOnly();
				if (_fieldType == value)
				{
					return;
				}
				_fieldType = value;
				OnChanged(new ChangeEventArgs("FieldType", this));
			}
		}

		public string CustomTypeName
		{
			get
			{
				return _customTypeName;
			}
			set
			{
				CheckIfReadOnly();
				if (!(_customTypeName != value))
				{
					return;
				}
				_customTypeName = value;
				OnChanged(new ChangeEventArgs("CustomTypeName", this));
			}
		}

		public override string ToString()
		{
			// Display name "Company" with name "company" gives "Company (company)"; with only a
			// name, the name alone is returned.
			if (_displayName != null)
			{
				return string.Format("{0} ({1})", _displayName, _name);
			}
			if (_name != null)
			{
				return _name;
			}
			return base.ToString();
		}

		void IChange.MakeReadOnly()
		{
			// One-way: nothing in this class clears the flag.
			_isReadOnly = true;
		}

		private void CheckIfReadOnly()
		{
			if (_isReadOnly)
			{
				throw new SecureLicenseException("E_LicenseReadOnly");
			}
		}
	}
}
