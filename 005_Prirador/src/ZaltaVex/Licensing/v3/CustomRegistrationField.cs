/*
 * Represents one extra field on a registration form, holding its name, display name, type and
 * custom type name. Each setter first rejects the change once the field is frozen, and raises
 * Changed only when the new value differs. Changed subscribers live in a single delegate field,
 * which is updated by a lock-free compare-and-swap loop. Calling IChange.MakeReadOnly freezes the
 * field, and every later set throws.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal sealed class CustomRegistrationField : IChange
	{
		private bool _isReadOnly;
		private ChangeHandler m_onChange;
		private string _name;
		private string _displayName;
		/// <summary>
		/// Typed as LicenseStatus. RegistrationLimit writes it as its integer value and keeps the
		/// custom type name only when this equals LicenseStatus.CustomList.
		/// </summary>
		private LicenseStatus _fieldType;
		private string _customTypeName;
		
		public event ChangeHandler Changed
		{
			add
			{
                ChangeHandler saveHandler;
                ChangeHandler changeHandler = m_onChange;
                // Retry loop: take the current delegate, build the combined one, and install it
                // only if the field still holds the value that was read. If another thread changed
                // the field in between, CompareExchange returns that newer value and the loop runs
                // again, so concurrent subscriptions are not lost.
                do
                {
                    saveHandler = changeHandler;
                    ChangeHandler newHandler = (ChangeHandler)Delegate.Combine(saveHandler, value);
                    changeHandler = System.Threading.Interlocked.CompareExchange(ref m_onChange, newHandler, saveHandler);
                } while (changeHandler != saveHandler);
            }
			remove
			{
                ChangeHandler saveHandler;
                ChangeHandler changeHandler = m_onChange;
                // Same compare-and-swap retry as in add, so a concurrent add or remove cannot
                // overwrite this removal.
                do
                {
                    saveHandler = changeHandler;
                    ChangeHandler newHandler = (ChangeHandler)Delegate.Remove(saveHandler, value);
                    changeHandler = System.Threading.Interlocked.CompareExchange(ref m_onChange, newHandler, saveHandler);
                } while (changeHandler != saveHandler);
            }
		}

		private void OnChanged(ChangeEventArgs e)
		{
			// The field is null when nobody has subscribed.
			if (m_onChange != null)
			{
				m_onChange(this, e);
			}
		}

		/// <summary>
		/// Leaves every field at its default, so Name is null until set, and
		/// RegistrationLimit.WriteToXml stops writing when it meets a nameless field.
		/// </summary>
		public CustomRegistrationField(){}
		
		public CustomRegistrationField(string name, string displayName, LicenseStatus fieldType, string customTypeName)
		{
			_name = name;
			_displayName = displayName;
			_fieldType = fieldType;
			_customTypeName = customTypeName;
		}
	
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				CheckReadOnly();
				// Assigning the value already held raises no event. The read-only check above
				// still runs first, so even a no-op assignment throws once the field is frozen.
				if (_name != value)
				{
					_name = value;
					OnChanged(new ChangeEventArgs("Name", this));
				}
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
				CheckReadOnly();
				if (_displayName != value)
				{
					_displayName = value;
					OnChanged(new ChangeEventArgs("DisplayName", this));
				}
			}
		}
	
		public LicenseStatus FieldType
		{
			get
			{
				return _fieldType;
			}
			set
			{
				CheckReadOnly();
				if (_fieldType != value)
				{
					_fieldType = value;
					OnChanged(new ChangeEventArgs("FieldType", this));
				}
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
				CheckReadOnly();
				if (_customTypeName != value)
				{
					_customTypeName = value;
					OnChanged(new ChangeEventArgs("CustomTypeName", this));
				}
			}
		}

		/// <summary>
		/// With both names it returns the display name and then the name in brackets, e.g. "Email
		/// (email)". With only a name it returns the name, and with neither it falls back to
		/// object.ToString.
		/// </summary>
		public override string ToString()
		{
			if (_displayName != null)
			{
				return String.Format("{0} ({1})", _displayName, _name);
			}
			if (_name != null)
				return _name;
			return base.ToString();
		}
		void IChange.MakeReadOnly()
		{
			_isReadOnly = true;
		}
	
		private void CheckReadOnly()
		{
			// Set only through IChange.MakeReadOnly, and never cleared in this class.
			if (_isReadOnly)
				throw new SecureLicenseException("E_LicenseReadOnly");
		}
	}
}
