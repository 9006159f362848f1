/*
 * Property descriptor that wraps another PropertyDescriptor and forwards every value operation,
 * metadata query, equality test and hash to it, changing only the display name. It is built from
 * the wrapped descriptor plus an optional replacement name. It can also take a nullable browsable
 * override, which is kept in its own field and exposed through a settable property.
 */
using System;
using System.ComponentModel;

namespace Prirador.SharePoint.TaskManager.Controls
{
	/// <summary>
	/// Класс для задания свойств WebPart-а 
	/// </summary>
	internal class SpecialPropDescriptor : PropertyDescriptor
	{
		// Поля
		private string _displayName;
		private bool? _isBrowsableOverride;
		private PropertyDescriptor _parentDescriptor;

		// Конструкторы
		internal SpecialPropDescriptor(PropertyDescriptor parentDescriptor, string overrideDisplayName)
		: base(parentDescriptor.Name, null)
		{
			this._parentDescriptor = parentDescriptor;
			// A null or empty override falls back to the wrapped property's Name, so passing ""
			// for a property Color gives a DisplayName of Color.
			if ((overrideDisplayName != null) && (overrideDisplayName.Length > 0))
			{
				this._displayName = overrideDisplayName;
				return;
			}

			this._displayName = parentDescriptor.Name;
		}

		internal SpecialPropDescriptor(PropertyDescriptor parentDescriptor, string overrideDisplayName, bool? isBrowsableOverride)
		: this(parentDescriptor, overrideDisplayName)
		{
			this._isBrowsableOverride = isBrowsableOverride;
		}

		// Свойства
		public override AttributeCollection Attributes
		{
			get
			{
				// The base constructor received null attributes, so attributes come from the
				// wrapped descriptor instead.
				return this._parentDescriptor.Attributes;
			}
		}

		public override Type ComponentType
		{
			get
			{
				return this._parentDescriptor.ComponentType;
			}
		}

		public override string DisplayName
		{
			get
			{
				return this._displayName;
			}
		}

		public override bool IsBrowsable
		{
			get
			{
				return this._parentDescriptor.IsBrowsable;
			}
		}

		public bool? IsBrowsableOverride
		{
			get
			{
				return this._isBrowsableOverride;
			}
			set
			{
				this._isBrowsableOverride = value;
			}
		}

		public override bool IsReadOnly
		{
			get
			{
				return this._parentDescriptor.IsReadOnly;
			}
		}

		public override Type PropertyType
		{
			get
			{
				return this._parentDescriptor.PropertyType;
			}
		}

		// Методы
		public override bool CanResetValue(object component)
		{
			return this._parentDescriptor.CanResetValue(component);
		}

		public override bool Equals(object other)
		{
			// Equality and hashing delegate to the wrapped descriptor, so a wrapper compares like
			// the descriptor it wraps and hashes to the same value.
			return this._parentDescriptor.Equals(other);
		}

		public override int GetHashCode()
		{
			return this._parentDescriptor.GetHashCode();
		}

		public override object GetValue(object component)
		{
			return this._parentDescriptor.GetValue(component);
		}

		public override void ResetValue(object component)
		{
			this._parentDescriptor.ResetValue(component);
		}

		public override void SetValue(object component, object value)
		{
			this._parentDescriptor.SetValue(component, value);
		}

		public override bool ShouldSerializeValue(object component)
		{
			return this._parentDescriptor.ShouldSerializeValue(component);
		}
	}
}
