using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;

// Types the Mini Calendar names and no folder declares in its namespace, written in their plainest form.
namespace Prirador.SharePoint.MiniCalendar
{
    /// <summary>Web part base that holds the licence object set by the licence check (as 003's BaseWebPart).</summary>
    [CLSCompliant(false)]
    public class BaseWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>Held as object; the licence check stores its SecureLicense here, null when none was found.</summary>
        protected internal object License { get; set; }
    }

    /// <summary>The about pane (as 003's AboutToolPart): assembly, version and licence state.</summary>
    [CLSCompliant(false)]
    public class AboutToolPart : ToolPart
    {
        public AboutToolPart()
        {
            Title = CalendarUtils.GetLocalizedString("AboutToolPartTitle");
        }

        protected override void RenderToolPart(HtmlTextWriter writer)
        {
            string name = Assembly.GetExecutingAssembly().GetName().Name;
            writer.Write(string.Format("<div style='padding:7px;text-align:center;'>{0}<br/>Product Version=<span style='color:#003399'>{1}</span></div>", name, CalendarUtils.GetAssemblyFileVersion()));
            if (new VLicense().CheckLicense())
                writer.Write(string.Format("<div style='padding:7px;'>{0}</div>", CalendarUtils.GetLocalizedString("AboutLicenseActivated")));
            else
                writer.Write(string.Format("<div style='color:red;padding:7px;'>{0}</div>", CalendarUtils.GetLocalizedString("AboutLicenseNotFound")));
        }
    }

    /// <summary>Where the month navigation buttons sit (the settings pane's choice, stored as its number).</summary>
    public enum NavigationButtonsMode
    {
        Normal = 0,
        NavigationOnTails = 1
    }

    /// <summary>A result and its message, as the web service returns an error.</summary>
    public class OutcomePair<TFirst, TSecond>
    {
        public OutcomePair(TFirst first, TSecond second) { First = first; Second = second; }
        public TFirst First { get; set; }
        public TSecond Second { get; set; }
    }

    /// <summary>Stores DataSourceConfig as its JSON text (021's converter converts 021's own DataSourceConfig).</summary>
    public class DataSourceConfigConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) { return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType); }
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) { return value is string ? DataSourceConfig.Deserialize((string)value) : base.ConvertFrom(context, culture, value); }
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) { return destinationType == typeof(string) && value is DataSourceConfig ? ((DataSourceConfig)value).Serialize() : base.ConvertTo(context, culture, value, destinationType); }
    }

    /// <summary>Stores ShowTabsParameters as its JSON text (021's converter converts 021's own type).</summary>
    public class ShowTabsParametersConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) { return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType); }
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) { return value is string ? ShowTabsParameters.Deserialize((string)value) : base.ConvertFrom(context, culture, value); }
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) { return destinationType == typeof(string) && value is ShowTabsParameters ? ((ShowTabsParameters)value).Serialize() : base.ConvertTo(context, culture, value, destinationType); }
    }
}
