/*
 * Base for the processors that a scheduled job hands SharePoint webs, lists and items to. It
 * carries three settings the job copies in before processing: StopOnError and NotifyEnabled from
 * SiteJobBase.Execute, and AssociationName from WorkflowJobBase.Execute.
 */
namespace Prirador.SharePoint.WorkflowScheduler.Schedules.Base
{
    using Microsoft.SharePoint;

    internal abstract class ItemProcessor
    {
        private bool stopOnError;
        private bool notifyEnabled;
        private string associationName;

        /// <summary>
        /// Subclasses decide how each level is walked. The job classes call only
        /// ProcessList(SPList) and ProcessListItem.
        /// </summary>
        internal abstract void ProcessWeb(SPWeb web);
        internal abstract void ProcessListItem(SPListItem item);
        protected abstract void ProcessListItemCore(SPListItem item);
        internal abstract void ProcessList(SPList list);
        internal abstract void ProcessList(SPWeb web);
        internal bool StopOnError
        {
            get
            {
                return this.stopOnError;
            }
            set
            {
                this.stopOnError = value;
            }
        }

        internal bool NotifyEnabled
        {
            get
            {
                return this.notifyEnabled;
            }
            set
            {
                this.notifyEnabled = value;
            }
        }

        internal string AssociationName
        {
            get
            {
                return this.associationName;
            }
            set
            {
                this.associationName = value;
            }
        }
    }
}
