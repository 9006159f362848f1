/*
 * Holds one custom registration field: its name, display name, ↄ field type and custom type name.
 * Each setter first refuses changes once IChange.MakeReadOnly has run, then stores a differing
 * value and raises Changed with the property's name.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal sealed class CustomRegistrationField : IChange
	{
		/// <summary>
		/// Set only through IChange.MakeReadOnly and never cleared, so the field cannot become
		/// writable again.
		/// </summary>
		private bool _isReadOnly;

		public event bo Changed;

		private void OnChanged(bp e)
		{
			if (Changed != null)
			{
				Changed(this, e);
			}
		}

		private string _name;
		private string _displayName;
		private ↄ _fieldType;
		private string _customTypeName;
		
		public CustomRegistrationField()
		{
		}

		public CustomRegistrationField(string name, string displayName, ↄ type, string customTypeName)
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
				EnsureWritable();
				// EnsureWritable runs before the equality test, so on a read-only field even
				// assigning the current value throws; an equal value on a writable field raises no
				// event.
				if (_name != value)
				{
					_name = value;
					OnChanged(new bp("Name", this));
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
				EnsureWritable();
				if (_displayName != value)
				{
					_displayName = value;
					OnChanged(new bp("DisplayName", this));
				}
			}
		}

		public ↄ FieldType
		{
			get
			{
				return _fieldType;
			}
			set
			{
				EnsureWritable();
				if (_fieldType != value)
				{
					_fieldType = value;
					OnChanged(new bp("FieldType", this));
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
				EnsureWritable();
				if (_customTypeName != value)
				{
					_customTypeName = value;
					OnChanged(new bp("CustomTypeName", this));
				}
			}
		}

		/// <summary>
		/// With display name "Company" and name "company_name" this gives "Company (company_name)";
		/// with only a name, the name alone; with neither, the default type name.
		/// </summary>
		public override string ToString()
		{
			if (_displayName != null)
				return string.Format("{0} ({1})", _displayName, _name);

			if (_name != null)
				return _name;

			return base.ToString();
		}

		void IChange.MakeReadOnly()
		{
			_isReadOnly = true;
		}
		
		private void EnsureWritable()
		{
			if (_isReadOnly)
				throw new SecureLicenseException("E_LicenseReadOnly");
		}	
	}
}
