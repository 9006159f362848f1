namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using System.Windows.Controls;
    using System.Collections.Specialized;
    using System.Collections.ObjectModel;

    using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

    /// <summary>
    /// The collection of views of the collection of dependencies.
    /// </summary>
    public class GanttDependencyViewCollection : ObservableCollection<GanttDependencyView>
    {
        GanttTaskViewCollection taskCollection;
        GanttControl gc;
        GanttModel model;

        /// <summary>
        /// Initializes a new instance of the <see cref="GanttDependencyViewCollection"/> class.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="taskCollection">The task collection.</param>
        /// <param name="gc">The gc.</param>
        public GanttDependencyViewCollection(GanttModel model, GanttTaskViewCollection taskCollection, GanttControl gc)
        {
            this.taskCollection = taskCollection;
            this.gc = gc;
            this.model = model;
            // Builds views for the dependencies already in the model before subscribing, so later
            // changes apply to a complete list.
            refreshAll(model);
            // The handler keeps this collection alive for as long as the model lives; there is no
            // code that unsubscribes.
            this.model.Dependencies.CollectionChanged += new NotifyCollectionChangedEventHandler(Dependencies_CollectionChanged);
        }
        /// <summary>
        /// Gets the index of the dependency.
        /// </summary>
        /// <param name="dep">The dep.</param>
        int getDependencyIndex(Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Dependency dep)
        {
            // Matches by reference to the model's Dependency object. Returns -1 when no view wraps
            // it.
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i].Dependency == dep)
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Refreshes all.
        /// </summary>
        /// <param name="model">The model.</param>
        void refreshAll(GanttModel model)
        {
            this.Clear();
            foreach (Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Dependency dep in model.Dependencies)
                this.Add(getNewDependencyView(dep));
        }
        /// <summary>
        /// Handles changes of the model's dependency collection.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        void Dependencies_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removals run before additions, so a Replace event removes the old view and then adds
            // the new one. Added views always go to the end, so view order can differ from model
            // order.
            if (e.OldItems != null)
            {
                foreach (Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Dependency dep in e.OldItems)
                {
                    int index = getDependencyIndex(dep);
                    // Skips dependencies with no view rather than failing.
                    if (index != -1)
                        this.RemoveAt(index);
                }
            }
            // A Reset event has no old or new items, so all views are rebuilt from the model.
            if (e.Action == NotifyCollectionChangedAction.Reset)
                refreshAll(this.model);
            if (e.NewItems != null)
            {
                foreach (Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Dependency dep in e.NewItems)
                    this.Add(getNewDependencyView(dep));
            }
        }
        /// <summary>
        /// Gets the new dependency view.
        /// </summary>
        /// <param name="dep">The dep.</param>
        GanttDependencyView getNewDependencyView(Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Dependency dep)
        {
            return new GanttDependencyView(dep, taskCollection, gc);
        }
    }
}
