using System;
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data
{

    /// <summary>
    /// EvenArgs for event NewTaskAdded.
    /// </summary>
    /// <remarks>
    /// Ssee MSDN documentation for more information: 
    /// http://msdn.microsoft.com/en-us/library/ms229011.aspx .
    /// </remarks>
    public class NewTaskAddedEventArgs : EventArgs
    {
        #region Publick properties
        /// <summary>
        /// The task that is inserter.
        /// Warining: this property is readonly and cannot by changed after being set in constructor.
        /// </summary>
        /// <value>
        /// The task that was inserted.
        /// </value>
        public Task NewTask { get; private set; }
        /// <summary>
        /// Parent that should contains task NewTask.
        /// </summary>
        /// <value>
        /// Parent of NewTask after it's insertion.
        /// </value> 
        public Task Parent { get; private set; }
        /// <summary>
        /// Index of task in its parent.
        /// </summary>
        /// <value>
        /// Index of task in its parent.
        /// </value>
        public int ChildIndex { get; private set; }
        #endregion Publick properties

        #region Construction
        /// <summary>
        /// EvenArgs for event NewTaskAdded. 
        /// </summary>
        /// <param name="newTask">New inserted task.</param>
        /// <param name="parentTask">Parent of NewTask</param>
        /// <param name="childInedx">Index of NewTask in Paretn</param>
        /// <remarks>
        /// Ssee MSDN documentation for more information: 
        /// http://msdn.microsoft.com/en-us/library/ms229058.aspx .
        /// </remarks>
        public NewTaskAddedEventArgs(Task newTask, Task parentTask, int childInedx)
        {
            // Values are set only here; the private setters stop them changing afterwards.
            this.NewTask = newTask;
            this.Parent = parentTask;
            // Index within Parent's children; it is not range-checked.
            this.ChildIndex = childInedx;
        }
        #endregion Construction
    }
}
