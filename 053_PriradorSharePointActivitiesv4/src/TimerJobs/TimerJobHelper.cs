using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.TimerJobs
{
	/// <summary>
	/// Provides helper methods for working with timer jobs
	/// </summary>
	internal static class TimerJobHelper
	{
		/// <summary>
		/// Adds the specified timer job.
		/// </summary>
		/// <param name="timerJob">The timer job.</param>
		internal static void Add( TimerJobBase timerJob )
		{
			// Every public entry checks for null first so a missing job fails with a named
			// argument rather than deep inside the server API.
			Validation.NotNull( timerJob, "TimerJob" );

			// The schedule must be assigned before Update, since Update persists the job
			// definition with whatever schedule it holds.
			timerJob.Schedule = timerJob.GetSchedule();

			timerJob.Update();
		}

		/// <summary>
		/// Adds the with elevated privileges.
		/// </summary>
		/// <param name="timerJob">The timer job.</param>
		internal static void AddWithElevatedPrivileges( TimerJobBase timerJob )
		{
			Validation.NotNull( timerJob, "TimerJob" );

			// Runs under the application pool identity so that users without farm rights can still
			// register the job.
			SPSecurity.RunWithElevatedPrivileges(
				delegate ()
					{
						Add( timerJob );
					} );
		}

		/// <summary>
		/// Deletes the specified timer job.
		/// </summary>
		/// <param name="timerJob">The timer job.</param>
		internal static void Delete( TimerJobBase timerJob )
		{
			Validation.NotNull( timerJob, "TimerJob" );

			// Deletion works on the stored definition found by name, not on the passed instance,
			// which may never have been saved.
			SPJobDefinition currenttimerJob = Find( timerJob );

			// Deleting a job that was never added is a no-op.
			if ( currenttimerJob != null )
			{
				currenttimerJob.Delete();
			}
		}

		/// <summary>
		/// Deletes the with elevated privileges.
		/// </summary>
		/// <param name="timerJob">The timer job.</param>
		internal static void DeleteWithElevatedPrivileges( TimerJobBase timerJob )
		{
			Validation.NotNull( timerJob, "TimerJob" );

			SPSecurity.RunWithElevatedPrivileges(
				delegate ()
					{
						Delete( timerJob );
					} );
		}

		/// <summary>
		/// Determines whether the the specified timer job is added.
		/// </summary>
		/// <param name="timerJob">The timer job.</param>
		/// <returns>
		///   <c>true</c> if the the specified timer job is added; otherwise, <c>false</c>.
		/// </returns>
		internal static bool IsAdded( TimerJobBase timerJob )
		{
			Validation.NotNull( timerJob, "TimerJob" );

			SPJobDefinition currenttimerJob = Find( timerJob );

			return currenttimerJob != null;
		}

		/// <summary>
		/// Determines whether the the specified timer job is added with elevated privileges.
		/// </summary>
		/// <param name="timerJob">The timer job.</param>
		/// <returns>
		///   <c>true</c> if the the specified timer job is added; otherwise, <c>false</c>.
		/// </returns>
		internal static bool IsAddedWithElevatedPrivileges( TimerJobBase timerJob )
		{
			Validation.NotNull( timerJob, "TimerJob" );

			// The result is captured from the elevated delegate, which cannot return a value
			// directly.
			bool retval = false;

			SPSecurity.RunWithElevatedPrivileges(
				delegate ()
					{
						retval = IsAdded( timerJob );
					} );

			return retval;
		}

		#region Helper methods

		/// <summary>
		/// Finds the specified timer job.
		/// </summary>
		/// <param name="timerJob">The timer job.</param>
		/// <returns>If found timer job otherwise null</returns>
		private static SPJobDefinition Find( TimerJobBase timerJob )
		{
			Validation.NotNull( timerJob, "TimerJob" );

			// Only jobs of the job's own web application are searched; a job with the same name in
			// another web application is not found.
			SPJobDefinitionCollection collection = timerJob.WebApplication.JobDefinitions;

			SPJobDefinition target = null;
			foreach ( SPJobDefinition current in collection )
			{
				// Names are compared exactly and the first match wins, so two definitions sharing
				// a name cannot be told apart.
				if ( current.Name == timerJob.Name )
				{
					target = current;
					break;
				}
			}

			return target;
		}

		#endregion Helper methods
	}
}
