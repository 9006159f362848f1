/*
 * Lets property grids and designers convert TriBool to and from string, bool and TriBoolValue. It
 * also describes a TriBool as an InstanceDescriptor for code serialization. Standard values are
 * limited to Default, Yes and No.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Reflection;
using System.Globalization;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class TriBoolConverter : TypeConverter
	{
		public TriBoolConverter()
		{
		}
		
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if ((sourceType == typeof(string)) || (sourceType == typeof(bool)) || (sourceType == typeof(TriBoolValue)))
				return true;

			// Any other source type is left to the base converter.
			return base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if ((destinationType == typeof(string)) || (destinationType == typeof(bool)) || (destinationType == typeof(TriBoolValue)) || (destinationType == typeof(InstanceDescriptor)))
				return true;

			return base.CanConvertTo(context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// Text is parsed as a TriBoolValue name ignoring case, so "yes" becomes TriBool(Yes).
			// Unknown text makes Enum.Parse throw.
			string svalue = value as string;
			if (svalue != null)
				return new TriBool((TriBoolValue)Enum.Parse(typeof(TriBoolValue), svalue, true));

			if (value is bool)
				return new TriBool((bool)value);

			if (value is TriBoolValue)
				return new TriBool((TriBoolValue)value);

			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == null)
				throw new ArgumentNullException("destinationType");

			if (destinationType == typeof(string))
			{
				// Only the string target turns a null value into null. The other targets cast the
				// value to TriBool directly.
				if (value == null)
					return null;

				return ((TriBool)value).ToString(null, culture);
			}

			if (destinationType == typeof(bool))
				return (bool)(TriBool)value;

			if (destinationType == typeof(TriBoolValue))
				return ((TriBool)value).Value;

			if (destinationType == typeof(InstanceDescriptor))
			{
				TriBool v = (TriBool)value;
				// Points at the TriBool(TriBoolValue) constructor with the current Value, so
				// generated code rebuilds an equal instance.
				object[] args = new object[] { v.Value };
				Type[] types = new Type[] { typeof(TriBoolValue) };
				ConstructorInfo ctor = typeof(TriBool).GetConstructor(types);
				return new InstanceDescriptor(ctor, args);
			}

			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			// Exclusive standard values mean a property grid offers only this list and no free
			// text entry.
			return true;
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return new StandardValuesCollection(new TriBool[] { new TriBool(TriBoolValue.Default), new TriBool(TriBoolValue.Yes), new TriBool(TriBoolValue.No) });
		}
	}
}
