/*
 * Describes one custom field on a registration form: an internal name, a display name, a
 * LicenseEdition type and an optional custom type name. Each setter refuses changes once the field
 * is read-only and raises Changed only when the value really differs.
 */
using System;

namespace ZaltaVex.Licensing.Ui
{
    [Serializable()]
    internal sealed class CustomRegistrationField : IChange
    {
        /// <summary>
        /// Becomes true once, through IChange.MakeReadOnly, and is never cleared, so the field
        /// stays frozen from then on.
        /// </summary>
        private bool _isReadOnly;

        public CustomRegistrationField()
        {
        }

        public CustomRegistrationField(
            string name,
            string displayName,
            LicenseEdition fieldType,
            string customTypeName)
        {
            // The constructor writes the backing fields directly, so it neither checks read-only
            // state nor raises Changed.
            this._name = name;
            this._displayName = displayName;
            this._fieldType = fieldType;
            this._customTypeName = customTypeName;
        }

        private string _name;

        public string Name
        {
            get { return _name; }
            set
            {
                this.CheckReadOnly();
                
                // Assigning the current value does nothing, so listeners see no event for a no-op
                // assignment.
                if (_name != value)
                {
                    _name = value;
                    this.OnChanged(new FieldChangedArgs("Name", this));
                }
            }
        }

        private string _displayName;

        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                this.CheckReadOnly();
                
                if (_displayName != value)
                {
                    _displayName = value;
                    this.OnChanged(new FieldChangedArgs("DisplayName", this));
                }
            }
        }

        private LicenseEdition _fieldType;

        public LicenseEdition FieldType
        {
            get { return _fieldType; }
            set
            {
                this.CheckReadOnly();

                if (_fieldType != value)
                {
                    _fieldType = value;
                    this.OnChanged(new FieldChangedArgs("FieldType", this));
                }
            }
        }

        private string _customTypeName;

        public string CustomTypeName
        {
            get { return _customTypeName; }
            set
            {
                this.CheckReadOnly();
                
                if (_customTypeName != value)
                {
                    _customTypeName = value;
                    this.OnChanged(new FieldChangedArgs("CustomTypeName", this));
                }
            }
        }

        /// <summary>
        /// A field with DisplayName "Company" and Name "company" shows as "Company (company)". With
        /// no DisplayName it shows only its Name, and with neither it falls back to the type name.
        /// </summary>
        public override string ToString()
        {
            if (this.DisplayName != null)
            {
                return String.Format("{0} ({1})", this.DisplayName, this.Name);
            }
            else if (this.Name != null)
            {
                return this.Name;
            }
            else
            {
                return base.ToString();
            }
        }

        void IChange.MakeReadOnly()
        {
            this._isReadOnly = true;
        }

        private void CheckReadOnly()
        {
            if (_isReadOnly)
            {
                throw new SecureLicenseException("E_LicenseReadOnly");
            }
        }

        /// <summary>
        /// Carries a FieldChangedArgs naming the property that changed. When no handler is
        /// attached, OnChanged does nothing.
        /// </summary>
        public event LicenseChangedHandler Changed;

        private void OnChanged(FieldChangedArgs e)
        {
            if (Changed != null)
            {
                Changed(this, e);
            }
        }
    }
}
