using System;
using System.ComponentModel;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    /// <summary>
    /// Provides data for a cancelable event that refers to an item by its index.
    /// </summary>
    internal class IndexedCancelEventArgs : CancelEventArgs
    {
        /// <summary>
        /// These args carry a fixed index and flag, and only the cancel flag can change after they
        /// are built.
        /// </summary>
        private int fIndex;
        /// <summary>
        /// The index of the item the event refers to.
        /// </summary>
        /// <value>The index.</value>
        public int Index
        {
            get
            {
                return fIndex;
            }
            private set
            {
                fIndex = value;
            }
        }

        private bool fIsEnabled;
        /// <summary>
        /// The flag passed when the event arguments were created.
        /// </summary>
        /// <value>The flag value.</value>
        public bool IsEnabled
        {
            get
            {
                return fIsEnabled;
            }
            private set
            {
                fIsEnabled = value;
            }
        }

        /// <summary>
        /// Creates a new instance of the IndexedCancelEventArgs class.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="isEnabled"></param>
        public IndexedCancelEventArgs(int index, bool isEnabled)
        {
            // Both values are set only here and cannot be changed afterwards.
            Index = index;
            IsEnabled = isEnabled;
        }
    }
}
