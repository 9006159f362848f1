/*
 * A TypeConverter that moves TriBool values to and from strings, bools and TriBoolValue. It also
 * produces an InstanceDescriptor so designers can serialize a TriBool as a constructor call. It
 * reports an exclusive list of standard values (Default, Yes, No), which lets a property grid show
 * them as a fixed drop-down. Types it does not handle are passed to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Reflection;
using System.Globalization;
using System.CodeDom;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class TriBoolConverter: TypeConverter
	{
		public TriBoolConverter()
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
			string stringValue = value as string;

			// Strings are parsed case-insensitively against TriBoolValue names, so "yes" gives
			// TriBoolValue.Yes; a name that does not match makes Enum.Parse throw.
			if (stringValue != null)
				return new TriBool((TriBoolValue)Enum.Parse(typeof(TriBoolValue), stringValue, true));
				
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
				// A null value becomes a null string; the other target types cast value directly.
				if (value == null)
					return null;
					
				TriBool triValue = (TriBool)value;

				// Formats with the given culture and a null format string.
				return triValue.ToString(null, culture);
			}
			
			if (destinationType == typeof(bool))
				return (bool)(TriBool)value;
			
			if (destinationType == typeof(TriBoolValue))
				return ((TriBool)value).Value;
				
			if (destinationType == typeof(InstanceDescriptor))
			{
				TriBool triValue = (TriBool)value;

				// Describes the value as a call to TriBool's public constructor taking a
				// TriBoolValue, for example new TriBool(TriBoolValue.Yes).
				object[] propertyValues = new object[]{triValue.Value};                	
				Type[] ctorParams = new Type[]{typeof(TriBoolValue)};                	
				ConstructorInfo ctor = typeof(TriBool).GetConstructor(ctorParams);

				return new InstanceDescriptor(ctor, propertyValues);            
			}

			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}
		
		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			// Exclusive: only the three values below are offered, and no free text is accepted.
			return true;
		}
		
		public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return new TypeConverter.StandardValuesCollection(new TriBool[] {new TriBool(TriBoolValue.Default), new TriBool(TriBoolValue.Yes), new TriBool(TriBoolValue.No)});
		}
	}
}
