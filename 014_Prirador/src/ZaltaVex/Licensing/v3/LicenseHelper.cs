/*
 * Models a three-state flag whose unset state is TriBoolValue.Default, with conversions to and
 * from bool, int, the enum and text. A TypeConverter lets designers and property grids edit the
 * flag as a fixed list of values. The converter routes string, bool and enum conversions through
 * TriBool's constructors and its implicit bool operator. An IComparer that orders Assembly objects
 * works independently of both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.Reflection;
using System.Security;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	[TypeConverter(typeof(TriBoolTypeConverter))]
	internal struct TriBool : IComparable, IFormattable
	{
		/// <summary>
		/// The three constants are TriBoolValue values, so expressions such as TriBool.Yes become
		/// TriBool through the implicit operator from TriBoolValue.
		/// </summary>
		public const TriBoolValue No = TriBoolValue.No;
		public const TriBoolValue Yes = TriBoolValue.Yes;
		public const TriBoolValue Default = TriBoolValue.Default;
		private TriBoolValue _value;

		public TriBool(TriBoolValue value)
		{
			_value = value;
		}
		public TriBool(bool value)
		{
			_value = value ? TriBoolValue.Yes : TriBoolValue.No;
		}

		public TriBoolValue Value
		{
			get
			{
				return _value;
			}
			set
			{
				_value = value;
			}
		}

		public bool IsSet
		{
			get
			{
				return _value != TriBoolValue.Default;
			}
		}

		/// <summary>
		/// Unset values sort before set ones, and two unset values are equal; two set values
		/// compare by their enum values. obj must be a boxed TriBool, because the unboxing cast
		/// throws for any other type or for null.
		/// </summary>
		public int CompareTo(object obj)
		{
			TriBool value = (TriBool)obj;
			if (!this.IsSet && !value.IsSet)
				return 0;
			if (!this.IsSet)
				return -1;
			if (!value.IsSet)
				return 1;
			return this.Value.CompareTo(value.Value);
		}

		public override string ToString()
		{
			return this.ToString(String.Empty, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// format and formatProvider are ignored; the text is always the enum member name.
		/// </summary>
		public string ToString(string format, IFormatProvider formatProvider)
		{
			return this.Value.ToString();
		}

		public bool ValueOrDefault(bool defaultValue)
		{
			if (_value == TriBoolValue.Default)
				return defaultValue;
			else
				return _value == TriBoolValue.Yes;
		}

		public static bool operator == (TriBool value, TriBool value2)
		{
			return value.Equals(value2);
		}
		public static bool operator < (TriBool value, TriBool value2)
		{
			return value.CompareTo(value2) < 0;
		}
		public static bool operator > (TriBool value, TriBool value2)
		{
			return value.CompareTo(value2) > 0;
		}
		public static bool operator != (TriBool value, TriBool value2)
		{
			return !value.Equals(value2);
		}

		/// <summary>
		/// Reading a Default value as bool throws SecureLicenseException with key "E_ValueNotSet".
		/// ValueOrDefault gives a fallback instead of throwing.
		/// </summary>
		public static implicit operator bool(TriBool value)
		{
			if (!value.IsSet)
				throw new SecureLicenseException("E_ValueNotSet");
			return value.Value == TriBoolValue.Yes;
		}
		public static implicit operator TriBool(bool value)
		{
			return new TriBool(value ? TriBoolValue.Yes : TriBoolValue.No);
		}

		/// <summary>
		/// Only the integers equal to the Yes and No enum values map to those states; every other
		/// integer gives Default.
		/// </summary>
		public static implicit operator TriBool(int value)
		{
			if (value == (int)TriBoolValue.Yes)
				return new TriBool(TriBoolValue.Yes);
			if (value == (int)TriBoolValue.No)
				return new TriBool(TriBoolValue.No);
			return TriBool.Default;
		}
		public static implicit operator int(TriBool value)
		{
			return (int)value.Value;
		}
		public static implicit operator TriBool (TriBoolValue value)
		{
			return new TriBool(value);
		}
		public static implicit operator TriBoolValue (TriBool value)
		{
			return value.Value;
		}

		/// <summary>
		/// Null, empty text and "Default" in any case give Default. "Yes", "True", "No" and "False"
		/// are matched ignoring case, but the single letters and digits only exactly. So "Y" gives
		/// Yes, while "y" throws InvalidCastException, as does any other unrecognised text.
		/// </summary>
		public static TriBool Parse(string s)
		{
			if (s == null || s.Length == 0 || (string.Compare(s, "Default", true) == 0 || s == "D"))
				return TriBool.Default;
			if (string.Compare(s, "Yes", true) == 0 ||
				string.Compare(s, "True", true) == 0 ||
				s == "T" || s == "1" || s == "Y")
				return TriBool.Yes;
			if (string.Compare(s, "No", true) == 0 ||
				string.Compare(s, "False", true) == 0 ||
				s == "F" || s == "0" || s == "N")
				return TriBool.No;
			throw new InvalidCastException();
		}

		/// <summary>
		/// Null returns false, but any non-null object other than a boxed TriBool makes the cast
		/// throw.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			TriBool value = (TriBool)obj;
			return _value == value.Value;
		}
		public override int GetHashCode()
		{
			return _value.GetHashCode();
		}
	}

	internal sealed class TriBoolTypeConverter : TypeConverter
	{
		public TriBoolTypeConverter()
		{
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == typeof(string) || sourceType == typeof(bool) || sourceType == typeof(TriBoolValue))
				return true;
			return base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof(string) || destinationType == typeof(bool) || destinationType == typeof(TriBoolValue) || destinationType == typeof(InstanceDescriptor))
				return true;
			return base.CanConvertTo(context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// Text goes through Enum.Parse on TriBoolValue, ignoring case, rather than through
			// TriBool.Parse. Unknown names make Enum.Parse throw ArgumentException.
			if (value is string)
				return new TriBool((TriBoolValue)Enum.Parse(typeof(TriBoolValue), (string)value, true));
			if (value is bool)
				return new TriBool((bool)value);
			if (value is TriBoolValue)
				return new TriBool((TriBoolValue)value);
			return base.ConvertFrom(context, culture, value);
		}

		/// <summary>
		/// Converting to bool uses the implicit operator, so a Default value throws
		/// SecureLicenseException rather than returning false.
		/// </summary>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == null)
				throw new ArgumentNullException("destinationType");
			if (destinationType == typeof(string))
			{
				if (value == null)
					return null;
				TriBool result = (TriBool)value;
				return result.ToString(null, culture);
			}
			else if (destinationType == typeof(bool))
				return (bool)(TriBool)value;
			else if (destinationType == typeof(TriBoolValue))
			{
				TriBool result = (TriBool)value;
				return result.Value;
			}
			else if (destinationType == typeof(InstanceDescriptor))
			{
				// The InstanceDescriptor points designer code serialization at the
				// TriBool(TriBoolValue) constructor with the current value. Generated code
				// therefore rebuilds the value through that constructor.
				TriBool result = (TriBool)value;
				object[] args = new object[] { result.Value };
				Type[] types = { typeof(TriBoolValue) };
				return new InstanceDescriptor(typeof(TriBool).GetConstructor(types), args);
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}

		/// <summary>
		/// Supported and exclusive standard values make a property grid offer only the list from
		/// GetStandardValues: Default, Yes and No, in that order.
		/// </summary>
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return true;
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return new StandardValuesCollection(new TriBool[] { new TriBool(TriBoolValue.Default), new TriBool(TriBoolValue.Yes), new TriBool(TriBoolValue.No) });
		}
	}

	internal sealed class AssemblyComparer : IComparer
	{
		public AssemblyComparer()
		{
		}

		/// <summary>
		/// Orders null first, then by simple name, by version, by whether a key pair is set (none
		/// first), and finally by code base with null first. The same reference compares equal at
		/// once. Both arguments are cast with as, so non-null values are expected to be Assembly
		/// instances.
		/// </summary>
		public int Compare(object x, object y)
		{
			if (x == null)
			{
				if (y != null)
					return -1;
				else
					return 0;
			}
			else if (y == null)
				return 1;

			if (x == y)
				return 0;

			Assembly assembly1 = x as Assembly;
			Assembly assembly2 = y as Assembly;

			AssemblyName assemblyName1 = assembly1.GetName();
			AssemblyName assemblyName2 = assembly2.GetName();

			// string.CompareTo is culture-sensitive, so names are ordered by the current culture,
			// not ordinally.
			int v = assemblyName1.Name.CompareTo(assemblyName2.Name);
			if (v != 0)
				return v;

			v = assemblyName1.Version.CompareTo(assemblyName2.Version);
			if (v != 0)
				return v;

			if (assemblyName1.KeyPair == null && assemblyName2.KeyPair != null)
				return -1;
			if (assemblyName1.KeyPair != null && assemblyName2.KeyPair == null)
				return 1;

			string cb1 = assemblyName1.CodeBase;
			string cb2 = assemblyName2.CodeBase;

			if (cb1 == null)
			{
				if (cb2 != null)
					return -1;
				else
					return 0;
			}
			else if (cb2 == null)
				return 1;

			return cb1.CompareTo(cb2);
		}
	}
}
