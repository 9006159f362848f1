/*
 * Holds the definition of one custom registration field: a name, a display name, a field type and
 * a custom type name. Each setter first refuses changes once the object has been locked through
 * IChange.BeginEditExclusive. It then updates the backing field and raises Changed only when the
 * new value differs, passing the property name so listeners know which value moved.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Security;

    [Serializable]
    internal sealed class CustomRegistrationField : IChange
    {
        /// <summary>
        /// Set by BeginEditExclusive and cleared by no member here, so once locked every setter
        /// throws for the rest of the object's life.
        /// </summary>
        private bool _isReadOnly;
        private string _name;
        private string _displayName;
        private CustomFieldType _fieldType;
        private string _customTypeName;

        public event ChangeEventHandler Changed;

        public CustomRegistrationField()
        {
        }

        /// <summary>
        /// Assigns the backing fields directly, so no Changed event fires and the read-only check
        /// is not consulted during construction.
        /// </summary>
        public CustomRegistrationField(string Name, string DisplayName, CustomFieldType FieldType, string CustomTypeName)
        {
            this._name = Name;
            this._displayName = DisplayName;
            this._fieldType = FieldType;
            this._customTypeName = CustomTypeName;
        }

        /// <summary>
        /// The null test covers the case where nobody has subscribed; each event carries the
        /// property name and this instance as the changed object.
        /// </summary>
        private void raiseChanged(ChangeEventArgs e)
        {
            if (this.Changed != null)
            {
                this.Changed(this, e);
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                // The lock check runs before the equality test, so assigning the same value to a
                // locked field still throws.
                this.checkReadOnly();
                if (this._name != value)
                {
                    this._name = value;
                    this.raiseChanged(new ChangeEventArgs("Name", this));
                }
            }
        }

        public string DisplayName
        {
            get
            {
                return this._displayName;
            }
            set
            {
                this.checkReadOnly();
                if (this._displayName != value)
                {
                    this._displayName = value;
                    this.raiseChanged(new ChangeEventArgs("DisplayName", this));
                }
            }
        }

        public CustomFieldType FieldType
        {
            get
            {
                return this._fieldType;
            }
            set
            {
                this.checkReadOnly();
                if (this._fieldType != value)
                {
                    this._fieldType = value;
                    this.raiseChanged(new ChangeEventArgs("FieldType", this));
                }
            }
        }

        public string CustomTypeName
        {
            get
            {
                return this._customTypeName;
            }
            set
            {
                this.checkReadOnly();
                if (this._customTypeName != value)
                {
                    this._customTypeName = value;
                    this.raiseChanged(new ChangeEventArgs("CustomTypeName", this));
                }
            }
        }

        public override string ToString()
        {
            // Prefers the display name with the name in parentheses, e.g. DisplayName "Email" and
            // Name "email" give "Email (email)"; falls back to the bare name, then to the type
            // name.
            if (this._displayName != null)
            {
                return string.Format("{0} ({1})", this._displayName, this._name);
            }
            if (this._name != null)
            {
                return this._name;
            }
            return base.ToString();
        }

        void IChange.BeginEditExclusive()
        {
            this._isReadOnly = true;
        }

        private void checkReadOnly()
        {
            if (this._isReadOnly)
            {
                throw new SecureLicenseException("E_LicenseReadOnly");
            }
        }
    }
}
