/*
 * TypeConverter that turns a string into a ViewConfig via ViewConfig.Deserialize and a ViewConfig
 * back into a string via its Serialize method. Any other source or target type goes to the base
 * TypeConverter, which throws NotSupportedException for conversions it cannot perform.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.ComponentModel.Design.Serialization;


namespace Prirador.SharePoint.ResourceUtilization {
    public class ViewConfigConverter : TypeConverter {
        public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType ) {
            if( sourceType == typeof( string ) ) {
                return true;
            }
            return base.CanConvertFrom( context, sourceType );
        }

        public override object ConvertFrom( ITypeDescriptorContext context, CultureInfo culture, object value ) {
            if( value is string ) {
                return ViewConfig.Deserialize( (string)value );
            }
            return base.ConvertFrom( context, culture, value );
        }

        public override object ConvertTo( ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType ) {
            // Both conditions are needed: a null value or another object type falls through to the
            // base conversion.
            if( destinationType == typeof( string ) && value is ViewConfig ) {
                ViewConfig cfg = value as ViewConfig;
                return cfg.Serialize();
            }
            return base.ConvertTo( context, culture, value, destinationType );
        }
    }
}
