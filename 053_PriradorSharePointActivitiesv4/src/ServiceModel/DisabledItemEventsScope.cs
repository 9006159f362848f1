using System;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.Activities.v4.ServiceModel {
    /// <summary>
    /// Disable events within block
    /// </summary>
    /// <example>
    /// using(new DisabledItemEventsScope()){
    ///     listItem.Update();
    /// }
    /// </example>
    internal class DisabledItemEventsScope : SPItemEventReceiver, IDisposable {

        private bool oldValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="DisabledItemEventsScope"/> class.
        /// </summary>
        public DisabledItemEventsScope() {
            this.oldValue = this.EventFiringEnabled;
            this.EventFiringEnabled = false;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose() {
            this.EventFiringEnabled = this.oldValue;
        }
    }
}
