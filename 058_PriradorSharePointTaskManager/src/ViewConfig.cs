/*
 * Holds display settings for a view, with defaults set in the constructor, and round-trips them as
 * JSON text. Serialize and Deserialize use JavaScriptSerializer over the public properties.
 * ViewConfigConverter sends string conversions through those two methods, so a ViewConfig can be
 * stored or bound as a plain string. ViewInfo is a separate serializable record of a view's ID,
 * name and query.
 */
using System;
using System.ComponentModel;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.TaskManager
{
	/// <summary>
	/// The TypeConverter attribute lets TypeDescriptor-based code convert strings to and from
	/// ViewConfig through ViewConfigConverter.
	/// </summary>
	[Serializable, TypeConverter(typeof (ViewConfigConverter))]
	public class ViewConfig
	{
		/// <summary>
		/// Deserialize builds the object through this constructor, so any property missing from the
		/// JSON keeps the default set here.
		/// </summary>
		public ViewConfig()
		{
			Width = "100%";
			Height = "500";
			DefaultTimeScale = 50;
			TaskColor = 0x79AAE6;
			ProgressBarColor = 0x808080;
			SummaryColor = 0x808080;
			MilestoneColor = 0x808080;
			SplitterPosition = 0;
			StopExpandLevel = 0;
			FirstDayOfWeek = -1;
			FirstWeekOfYear = -1;
			ShowFindAndFilterPanel = true;
			ShowColorCodingLegend = true;
			Gradient = true;
			ShowPrintButton = true;
			GanttHLine = true;
			ViewWidth = 2000;
			PagingMode = 0;
			FitDateInterval = 1;
			SyncMode = 2;
		}


        public string Width { get; set; }

		public string Height { get; set; }

		public int DefaultTimeScale { get; set; }

		public int TaskColor { get; set; }

		public int ProgressBarColor { get; set; }

		public int SummaryColor { get; set; }

		public int MilestoneColor { get; set; }

		public int SplitterPosition { get; set; }

		public int StopExpandLevel { get; set; }

		public int FirstDayOfWeek { get; set; }

		public int FirstWeekOfYear { get; set; }

		public bool ShowWeekNumbers { get; set; }

		public bool ShowFindAndFilterPanel { get; set; }

		public int ScrollToTaskMode { get; set; }

		public bool ShowColorCodingLegend { get; set; }

		public bool Gradient { get; set; }

		public bool GanttHLine { get; set; }

		public bool ShowPrintButton { get; set; }

		public int ViewWidth { get; set; }

		public int PagingMode { get; set; }

		public int FitDateInterval { get; set; }

		public int SyncMode { get; set; }

		/// <summary>
		/// Nullable so that null can mean no colour chosen; the constructor leaves both of these
		/// null.
		/// </summary>
		public int? SummaryTaskBackgroundColor { get; set; }

		public int? SummaryTaskForegroundColor { get; set; }

		public bool GroupNameInUpperCase { get; set; }

		public string Serialize()
		{
			JavaScriptSerializer serializer = new JavaScriptSerializer();
			return serializer.Serialize(this);
		}

		/// <summary>
		/// Malformed JSON makes JavaScriptSerializer throw, and that exception reaches the caller,
		/// including ConvertFrom, unchanged.
		/// </summary>
		public static ViewConfig Deserialize(string code)
		{
			JavaScriptSerializer serializer = new JavaScriptSerializer();
			return serializer.Deserialize<ViewConfig>(code);
		}
	}

	public class ViewConfigConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == typeof (string))
				return true;
			return base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			// Only strings are handled here; any other source type falls to the base converter,
			// which throws for types it cannot convert.
			if (value is string)
				return ViewConfig.Deserialize((string) value);
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			// Conversion to string needs an actual ViewConfig; a null value or another destination
			// type goes to the base implementation.
			if (destinationType == typeof (string) && value is ViewConfig)
			{
				ViewConfig viewConfig = value as ViewConfig;
				return viewConfig.Serialize();
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}

	[Serializable]
	public class ViewInfo
	{
		public ViewInfo()
		{
		}

		public Guid ID { get; set; }

		public string Name { get; set; }

		public string Query { get; set; }
	}
}
