/*
 * Turns item event firing off while the scope lives and restores the earlier setting on Dispose;
 * wrap updates in a using block.
 */
using System;
using Microsoft.SharePoint;

namespace Prirador.Sharepoint.Activities.Utils
{
	/// <summary>
	/// Scoping class to disable item events
	/// </summary>
	public class DisabledItemEventsScope : SPItemEventReceiver, IDisposable
	{
		private bool eventFiringEnabled;

		/// <summary>
		/// Initializes a new instance of the <see cref="DisabledItemEventsScope"/> class.
		/// </summary>
		public DisabledItemEventsScope()
		{
			// The current value is saved before it is cleared, so Dispose restores it instead of
			// always re-enabling.
			eventFiringEnabled = EventFiringEnabled;
			EventFiringEnabled = false;
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			EventFiringEnabled = eventFiringEnabled;
		}
	}
}
