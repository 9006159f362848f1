using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.Activities.v4.TimerJobs
{
	/// <summary>
	/// Represent a base class for timer jobs that need to be deployed to the central administration web application only
	/// </summary>
	internal abstract class CentralAdminTimerJob : TimerJobBase
	{
		#region Construction

		/// <summary>
		/// Initializes a new instance of the <see cref="CentralAdminTimerJob"/> class.
		/// </summary>
		/// <param name="jobName">Name of the job.</param>
		protected CentralAdminTimerJob( string jobName )
			: base( jobName,
				SPAdministrationWebApplication.Local,
				null,
				SPJobLockType.Job )
		{ }

		#endregion Construction
	}
}
