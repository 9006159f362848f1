using System;
using System.Linq;
using System.Text;
using Mediachase.BusinessFoundation.Data;

namespace Prirador.SharePoint.WorkflowMonitor
{
	/// <summary>
	/// Persisted as XML through McXmlSerializer, so properties need public setters and the class
	/// needs a parameterless constructor.
	/// </summary>
	[Serializable]
	public class ReportSettings
	{
		/// <summary>
		/// Gets or sets the parent site URL address
		/// </summary>
		/// <value>The parent site URL address.</value>
		public string ParentSiteUrl { get; set; }

		/// <summary>
		/// Gets or sets the WEB id.
		/// </summary>
		/// <value>The WEB id.</value>
		public Guid WebId { get; set; }


		/// <summary>
		/// Gets or sets the interval type.
		/// </summary>
		/// <value>The interval type.</value>
		public IntervalTypeEnum IntervalType { get; set; }

		/// <summary>
		/// Gets or sets the interval.
		/// </summary>
		/// <value>The interval.</value>
		public int Interval { get; set; }

		/// <summary>
		/// Gets or sets the last store days.
		/// </summary>
		/// <value>The last store days.</value>
		public int StoreLast { get; set; }

		/// <summary>
		/// Gets the interval in minutes.
		/// </summary>
		/// <value>The interval in minutes.</value>
		public double IntervalInMinutes
		{
			// For example, Hours with an Interval of 3 gives 180, and Days with an Interval of 2
			// gives 2880. An interval type not listed gives 0.
			get
			{
				double val = 0;
				switch (IntervalType)
				{
					case IntervalTypeEnum.Minutes:
						val = Interval;
						break;
					case IntervalTypeEnum.Hours:
						TimeSpan ts = TimeSpan.FromHours(Interval);
						val = ts.TotalMinutes;
						break;
					case IntervalTypeEnum.Days:
						val = TimeSpan.FromDays(Interval).TotalMinutes;
						break;
				}
				return val;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ReportSettings"/> class.
		/// </summary>
		public ReportSettings()
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="ReportSettings"/> class.
		/// </summary>
		/// <param name="parentSiteUrl">The parent site URL.</param>
		/// <param name="webId">The web id.</param>
		/// <param name="intervalType">Type of the interval.</param>
		/// <param name="interval">The interval.</param>
		/// <param name="storeLast">The store last.</param>
		public ReportSettings(string parentSiteUrl, Guid webId, IntervalTypeEnum intervalType, int interval, int storeLast)
		{
			this.ParentSiteUrl = parentSiteUrl;
			this.WebId = webId;
			this.IntervalType = intervalType;
			this.Interval = interval;
			this.StoreLast = storeLast;
		}

		/// <summary>
		/// Creates from string.
		/// </summary>
		/// <param name="str">The STR.</param>
		/// <returns></returns>
		public static ReportSettings CreateFromString(string str)
		{
			// Returns null for a null or empty string. Malformed XML throws.
			return McXmlSerializer.GetObject<ReportSettings>(str);
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <returns>A string that represents the current object.</returns>
		public override string ToString()
		{
			// The XML string form is what gets stored. CreateFromString reverses it.
			return McXmlSerializer.GetString<ReportSettings>(this);
		}
	}
}
