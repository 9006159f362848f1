/*
 * Turns off item event firing for the span of a using block: the constructor saves the current
 * setting and disables it, and Dispose puts back the saved value rather than forcing it on.
 */
using Microsoft.SharePoint;
using System;

namespace Prirador.KanbanTaskManager.EventReceiver
{
    public class DisabledItemEventsScope : SPItemEventReceiver, IDisposable
    {
        private readonly bool _eventsOriginallyWereEnabled;

        public DisabledItemEventsScope()
        {
            _eventsOriginallyWereEnabled = this.EventFiringEnabled;
            this.EventFiringEnabled = false;
        }

        public void Dispose()
        {
            this.EventFiringEnabled = _eventsOriginallyWereEnabled;
        }
    }
}
