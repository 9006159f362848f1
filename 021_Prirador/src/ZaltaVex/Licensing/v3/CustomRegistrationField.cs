/*
 * Describes one extra field on a registration form: an internal name, a display name, a field type
 * and, for custom types, a type name. Once IChange.MakeReadOnly has run, every setter throws.
 * Before that, a setter raises Changed with the property's name only when the new value differs
 * from the stored one, so assigning the same value produces no event.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	
	[Serializable]
	sealed class CustomRegistrationField : IChange
	{
		/// <summary>
		/// This is set by IChange.MakeReadOnly and nothing here clears it; from then on
		/// ThrowIfReadOnly makes every setter fail.
		/// </summary>
		bool _isReadOnly = false;

		string _name = null;
		string _displayName = null;
		CustomFieldType _fieldType;
		string _customTypeName = null;

		public event FieldChangedHandler Changed;
		private void OnChanged(FieldChangedEventArgs e)
		{
			if (this.Changed != null)
				this.Changed(this, e);
		}
		
		public CustomRegistrationField()
		{
		}
		
		public CustomRegistrationField(string name, string displayName, CustomFieldType fieldType, string customTypeName)
		{
			this._name = name;
			this._displayName = displayName;
			this._fieldType = fieldType;
			this._customTypeName = customTypeName;
		}
		
		public string Name
		{
			get { return this._name; }
			set
			{
				this.ThrowIfReadOnly();
				if (this._name != value)
				{
					this._name = value;
					this.OnChanged(new FieldChangedEventArgs("Name", this));
				}
			}
		}
		
		public string DisplayName
		{
			get { return this._displayName; }
			set
			{
				this.ThrowIfReadOnly();
				if (this._displayName != value)
				{
					this._displayName = value;
					this.OnChanged(new FieldChangedEventArgs("DisplayName", this));
				}
			}
		}
		
		public CustomFieldType FieldType
		{
			get { return this._fieldType; }
			set
			{
				this.ThrowIfReadOnly();
				if (this._fieldType != value)
				{
					this._fieldType = value;
					this.OnChanged(new FieldChangedEventArgs("FieldType", this));
				}
			}
		}
		
		public string CustomTypeName
		{
			get { return this._customTypeName; }
			set
			{
				this.ThrowIfReadOnly();
				if (this._customTypeName != value)
				{
					this._customTypeName = value;
					this.OnChanged(new FieldChangedEventArgs("CustomTypeName", this));
				}
			}
		}
		
		/// <summary>
		/// Prefers the form "Display (name)": DisplayName "E-mail" with Name "email" gives "E-mail
		/// (email)". With no display name it falls back to Name, and with neither it falls back to
		/// object.ToString, which gives the type name.
		/// </summary>
		public override string ToString()
		{
			if (this._displayName != null)
				return string.Format("{0} ({1})", this._displayName, this._name);

			if (this._name != null)
				return this._name;
			
			return base.ToString();
		}

		void IChange.MakeReadOnly()
		{
			this._isReadOnly = true;
		}
		
		private void ThrowIfReadOnly()
		{
			if (this._isReadOnly)
				throw new SecureLicenseException("E_LicenseReadOnly");
		}
	}
}
