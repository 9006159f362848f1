/*
 * Holds one auto-terminate rule for a single web: the workflow status it targets, an interval with
 * its unit, and whether terminated workflows are restarted. Instances travel as strings: ToString
 * serializes through McXmlSerializer and CreateFromString reads such a string back. The settings
 * page stores those strings in the web's property bag under KeyInProgress or KeyErrorOccurred.
 */
using System;
using Mediachase.BusinessFoundation.Data;
using Microsoft.SharePoint.Workflow;

namespace Prirador.SharePoint.WorkflowMonitor
{
	[Serializable]
	public class AutoTerminateWebSettings
	{
		#region constructors

		/// <summary>
		/// Leaves every property at its default, so LastStart is DateTime.MinValue until it is set.
		/// </summary>
		public AutoTerminateWebSettings()
		{
		}

		/// <summary>
		/// Initializes a new instance of the AutoTerminateWebSettings class.
		/// </summary>
		/// <param name="parentSiteUrl">Parent site url</param>
		/// <param name="webId">Web id</param>
		/// <param name="status">SPWorkflowStatus enum</param>
		/// <param name="intervalType">IntervalTypeEnum enum</param>
		/// <param name="interval">Interval</param>
		/// <param name="autoRestartTerminatedWorkflows">True if terminated workflow should be restarted, false otherwise</param>
		public AutoTerminateWebSettings(string parentSiteUrl, Guid webId, SPWorkflowStatus status, IntervalTypeEnum intervalType, int interval,
			bool autoRestartTerminatedWorkflows)
		{
			this.ParentSiteUrl = parentSiteUrl;
			this.WebID = webId;
			this.IntervalType = intervalType;
			this.Interval = interval;
			this.WfStatus = status;
			// The start stamp is stored in UTC, so any time compared against it must also be in
			// UTC.
			this.LastStart = DateTime.Now.ToUniversalTime();
			this.AutoRestartTerminatedWorkflows = autoRestartTerminatedWorkflows;
		}

		#endregion


		#region properties

		/// <summary>
		/// Yields the enum member's name, "InProgress", which the settings page uses as the
		/// property-bag key for the in-progress rule.
		/// </summary>
		public static string KeyInProgress
		{
			get
			{
				return SPWorkflowStatus.InProgress.ToString();
			}
		}


		/// <summary>
		/// Yields "ErrorOccurred", the property-bag key for the error rule.
		/// </summary>
		public static string KeyErrorOccurred
		{
			get
			{
				return SPWorkflowStatus.ErrorOccurred.ToString();
			}
		}


		public DateTime LastStart
		{
			get
			{
				return _lastStart;
			}
			set
			{
				_lastStart = value;
			}
		}


		public string ParentSiteUrl { set; get; }


		public Guid WebID { set; get; }


		public IntervalTypeEnum IntervalType { set; get; }


		public int Interval { set; get; }


		public SPWorkflowStatus WfStatus { set; get; }


		public bool AutoRestartTerminatedWorkflows { set; get; }

		#endregion


		#region methods

		public static AutoTerminateWebSettings CreateFromString(string str)
		{
			return McXmlSerializer.GetObject<AutoTerminateWebSettings>(str);
		}


		public override string ToString()
		{
			return McXmlSerializer.GetString(this);
		}

		#endregion

		private DateTime _lastStart;
	}

}
