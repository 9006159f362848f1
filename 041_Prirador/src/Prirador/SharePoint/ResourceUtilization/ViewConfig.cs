/*
 * Holds view display settings as plain public properties, with defaults set in the constructor,
 * and moves them to and from JSON with JavaScriptSerializer. Copies are made through ObjectCloner,
 * and ViewConfigConverter is attached for component-model conversions.
 */
using System;
using System.ComponentModel;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.ResourceUtilization
{
	/// <summary>
	/// Marked serializable so the object can also go through binary serialization.
	/// </summary>
	[Serializable]
	[TypeConverter(typeof(ViewConfigConverter))]
	public class ViewConfig
	{
		public ViewConfig()
		{
			Width = "100%";
			Height = "500";
			DefaultTimeScale = 35;
			// Colors are kept as plain integers and are written to JSON as numbers.
			TaskColor = 7973606;
			ProgressBarColor = 8421504;
			SummaryColor = 8421504;
			MilestoneColor = 8421504;
			SplitterPosition = 0;
			StopExpandLevel = 1;
			FirstDayOfWeek = -1;
			FirstWeekOfYear = -1;
			ShowFindAndFilterPanel = true;
			YellowThreshold = 1;
			RedThreshold = 2;
			ShowLegend = true;
			ShowPrintButton = true;
			GanttHLine = true;
			ViewWidth = 2000;
			PagingMode = 0;
			FitDateInterval = 1;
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
		public int YellowThreshold { get; set; }
		public int RedThreshold { get; set; }
		public bool ShowLegend { get; set; }
		public bool Gradient { get; set; }
		public bool GanttHLine { get; set; }
		public bool ShowPrintButton { get; set; }
		public int ViewWidth { get; set; }
		public int PagingMode { get; set; }
		public int FitDateInterval { get; set; }

		public string Serialize()
		{
			// Writes every public property as JSON, including the ones still at their defaults.
			return new JavaScriptSerializer().Serialize(this);
		}

		public static ViewConfig Deserialize(string code)
		{

			// JavaScriptSerializer builds the object through the default constructor, so
			// properties absent from the JSON keep the defaults set above.
			return new JavaScriptSerializer().Deserialize<ViewConfig>(code);
		}

		internal ViewConfig CloneConfig()
		{
			return ObjectCloner.Clone<ViewConfig>(this);
		}
	}
}
