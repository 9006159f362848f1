namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt {
    
    
    /// <summary>
    /// Event data describing a proposed new task: the owner task and a proposed start and end time.
    /// Nothing here checks that the start comes before the end.
    /// </summary>
    public class CreateNewTaskEventArgs : System.EventArgs {
        
        private Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task ownerTask;

        private System.DateTime proposedStart;

        private System.DateTime proposedEnd;

        // Constructors
        
        /// <summary>
        /// Instantiates a new instance of <see cref="CreateNewTaskEventArgs"/>.
        /// </summary>
        /// <param name="ownerTask">Task the new task is proposed for.</param>
        /// <param name="proposedStart">Proposed start time of the new task.</param>
        /// <param name="proposedEnd">Proposed end time of the new task.</param>
        public CreateNewTaskEventArgs(Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task ownerTask, System.DateTime proposedStart, System.DateTime proposedEnd) {
            this.OwnerTask = ownerTask;
            this.ProposedStart = proposedStart;
            this.ProposedEnd = proposedEnd;
        }
        
        // Properties
        
        /// <summary>
        /// Gets the task the new task is proposed for.
        /// </summary>
        public Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task OwnerTask {
            get {
                return this.ownerTask;
            }
            private set {
                this.ownerTask = value;
            }
        }
        
        /// <summary>
        /// Gets the proposed start time for the new task.
        /// </summary>
        public System.DateTime ProposedStart {
            get {
                return this.proposedStart;
            }
            private set {
                this.proposedStart = value;
            }
        }
        
        /// <summary>
        /// Gets the proposed end time for the new task.
        /// </summary>
        public System.DateTime ProposedEnd {
            get {
                return this.proposedEnd;
            }
            private set {
                this.proposedEnd = value;
            }
        }
    }
}
