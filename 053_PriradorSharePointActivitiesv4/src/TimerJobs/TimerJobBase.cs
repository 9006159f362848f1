using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.TimerJobs
{
	/// <summary>
	/// Represent a base class for timer jobs that need to be deployed as part of feature receivers
	/// </summary>
	internal abstract class TimerJobBase : SPJobDefinition
	{
		#region Construction

		/// <summary>
		/// Initializes a new instance of the <see cref="TimerJobBase"/> class.
		/// </summary>
		protected TimerJobBase()
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="TimerJobBase"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="service">The service.</param>
		/// <param name="server">The server.</param>
		/// <param name="lockType">Type of the lock.</param>
		protected TimerJobBase( string name, SPService service, SPServer server, SPJobLockType lockType )
			: base( name, service, server, lockType )
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="TimerJobBase"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="webApplication">The web application.</param>
		/// <param name="server">The server.</param>
		/// <param name="lockType">Type of the lock.</param>
		protected TimerJobBase( string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType )
			: base( name, webApplication, server, lockType )
		{ }

		#endregion Construction

		#region Methods

		/// <summary>
		/// Gets the schedule.
		/// </summary>
		/// <returns></returns>
		internal abstract SPSchedule GetSchedule();

		#endregion Methods
	}
}
