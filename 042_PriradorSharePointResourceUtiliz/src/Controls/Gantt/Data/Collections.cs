/*
 * Keeps two observable collections of Gantt data. Each is paired with a dictionary index that its
 * collection-change overrides keep current, so lookups don't scan the list. Resources are indexed
 * by name. Dependencies are indexed under both their From and To tasks, and the predecessor,
 * successor and path queries filter that index. Items that leave either collection by removal,
 * clearing or replacement are disposed, so a removed item should not be reused. Clearing empties
 * each index directly because the reset notification carries no old items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data
{
    public class GanttResourcesCollection : ObservableCollection<Resource>
    {
        /// <summary>
        /// Maps ResourceName to resource. If two resources share a name, the later one added is the
        /// one returned, and removing either of them drops the name.
        /// </summary>
        private Dictionary<string, Resource> Index = new Dictionary<string, Resource>();

        #region Overrides of ObservableCollection<Resource>

        protected override void ClearItems()
        {
            // Items are disposed before the base clear because the collection is empty afterwards.
            // The reset event has no OldItems, so the index is emptied here instead of in
            // OnCollectionChanged.
            foreach (var item in this)
                item.Dispose();

            base.ClearItems();

            Index.Clear();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Remove notifications take each old item out of the index and dispose it. Add
            // notifications index each new item under its name.
            if (e.OldItems != null)
                foreach (var item in e.OldItems.Cast<Resource>())
                {
                    Index.Remove(item.ResourceName);
                    item.Dispose();
                }

            if (e.NewItems != null)
                foreach (var item in e.NewItems.Cast<Resource>())
                    Index[item.ResourceName] = item;

            base.OnCollectionChanged(e);
        }

        protected override void SetItem(int index, Resource item)
        {
            // The outgoing item is unindexed and disposed before the base call replaces it. The
            // new item is then indexed through this[index], which now holds it.
            Index.Remove(this[index].ResourceName);
            this[index].Dispose();
            base.SetItem(index, item);
            Index[this[index].ResourceName] = this[index];
        }

        #endregion

        #region Public members

        public Resource this[string name]
        {
            get
            {
                Resource r;
                // An unknown name gives null rather than throwing. A null name throws from the
                // dictionary lookup.
                if (Index.TryGetValue(name, out r))
                    return r;
                return null;
            }
        }

        #endregion
    }
    public class DependenciesCollection : ObservableCollection<Dependency>
    {
        #region Fields

        /// <summary>
        /// Each task maps to every dependency where it is either From or To, so one list mixes
        /// predecessors and successors. A task whose list becomes empty is removed from the map.
        /// </summary>
        private Dictionary<Task, List<Dependency>> Index = new Dictionary<Task, List<Dependency>>();

        #endregion

        public void ClearDependencies(Task to)
        {
            // GetPredecessors returns a new list, so removing from the collection doesn't disturb
            // this loop. Each Remove raises a Remove notification, and OnCollectionChanged
            // unindexes and disposes that dependency.
            foreach (var item in GetPredecessors(to))
                base.Remove(item);
        }

        #region Overrides of ObservableCollection<Dependency>

        protected override void ClearItems()
        {
            // Disposal happens before the base clear empties the list. The reset event has no
            // OldItems, so the index is cleared directly afterwards.
            foreach (var item in this)
                item.Dispose();

            base.ClearItems();

            Index.Clear();
        }

        /// <summary>
        /// Old items are handled before new ones. Moves keep the same items and replacements are
        /// indexed and disposed by SetItem, so neither is handled here.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            var handleItems = e.Action != NotifyCollectionChangedAction.Move &&
                              e.Action != NotifyCollectionChangedAction.Replace;

            if (handleItems && e.OldItems != null)
                foreach (var item in e.OldItems.Cast<Dependency>())
                {
                    OnBeforeChange(item);
                    RemoveIndex(item);
                    item.Dispose();
                }

            if (handleItems && e.NewItems != null)
                foreach (var item in e.NewItems.Cast<Dependency>())
                {
                    AddIndex(item);
                    OnAfterChange(item);
                }

            try
            {
                // The flag is reset in finally, so it can't stay set if a CollectionChanged
                // handler throws.
                IsRaisingCollectionChanged = true;
                base.OnCollectionChanged(e);
            }
            finally
            {
                IsRaisingCollectionChanged = false;
            }
        }

        protected override void SetItem(int index, Dependency item)
        {
            // Replacements are unindexed, disposed and re-indexed here because OnCollectionChanged
            // skips the Replace action.
            RemoveIndex(this[index]);
            this[index].Dispose();
            base.SetItem(index, item);
            AddIndex(this[index]);
        }
        #endregion

        #region Public members


        public IList<Dependency> this[Task task]
        {
            get
            {
                List<Dependency> result;
                // The read-only wrapper still reflects later changes to the underlying index list.
                // Null means no dependency touches the task.
                if (Index.TryGetValue(task, out result))
                    return result.AsReadOnly();
                return null;
            }
        }

        #endregion

        #region Private members

        private void RemoveIndex(Dependency dependency)
        {
            var from = dependency.From;
            var to = dependency.To;

            // Throws KeyNotFoundException if the dependency was never indexed. A dependency from a
            // task to itself sits in that task's list twice, so these two removals take out both
            // entries.
            Index[from].Remove(dependency);
            if (Index[from].Count == 0)
                Index.Remove(from);

            Index[to].Remove(dependency);
            if (Index[to].Count == 0)
                Index.Remove(to);
        }

        private void AddIndex(Dependency dependency)
        {
            Task from = dependency.From;
            Task to = dependency.To;
            // A list is created on a task's first dependency. A dependency whose From and To are
            // the same task is added to that list twice, matching the two removals in RemoveIndex.
            if (!Index.ContainsKey(from))
                Index[from] = new List<Dependency>();
            Index[from].Add(dependency);

            if (!Index.ContainsKey(to))
                Index[to] = new List<Dependency>();
            Index[to].Add(dependency);
        }
        #endregion

        #region Public methods that affect the state of the collection

        /// <summary>
        /// Determines if a given dependency already exists
        /// </summary>
        public bool DoesDependencyExist(Task task1, Task task2, bool onlyDirect)
        {
            // Down
            if (DoesPathExist(task1, task2, onlyDirect))
                return true;
            // Up
            if (DoesPathExist(task2, task1, onlyDirect))
                return true;
            return false;
        }

        /// <summary>
        /// Called before a dependency is removed from the list
        /// </summary>
        void OnBeforeChange(Dependency d)
        {

        }

        /// <summary>
        /// Walks predecessor links backwards from task2 looking for task1. Tasks already visited
        /// are skipped, so a cycle in the graph still ends.
        /// </summary>
        bool DoesPathExist(Task task1, Task task2, bool onlyDirect, HashSet<Task> visited = null)
        {
            // Example: with A→B and B→C, DoesPathExist(A, C, false) visits C, sees B→C, recurses
            // into B and finds A→B, giving true. With onlyDirect it checks only C's predecessors
            // and gives false.
            visited = visited ?? new HashSet<Task>();
            if (!visited.Add(task2))
                return false;
            // Check to see if we have already found a connection between the two tasks
            foreach (var dep in GetPredecessors(task2))
            {
                if (dep.From == task1)
                    return true;
                if (!onlyDirect)
                {
                    if (DoesPathExist(task1, dep.From, onlyDirect, visited))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called after a dependency has been added to the list
        /// </summary>
        void OnAfterChange(Dependency d)
        {

        }

        #endregion
        #region GetPredecessors

        public IList<Dependency> GetPredecessors(Task to)
        {
            // this[to] holds dependencies in both directions, so only those ending at the task are
            // kept. A task with none yields an empty list, never null.
            var deps = this[to];
            var result = new List<Dependency>();
            if (deps != null)
                foreach (var d in deps)
                    if (d.To == to) result.Add(d);
            return result;
        }

        #endregion

        #region GetSuccessors

        public IList<Dependency> GetSuccessors(Task from)
        {
            // Only entries starting at the task are kept. The result is empty, not null, when
            // there are none.
            var deps = this[from];
            var result = new List<Dependency>();
            if (deps != null)
                foreach (var d in deps)
                    if (d.From == from) result.Add(d);
            return result;
        }
        #endregion

        #region IsTaskFinishDependentOnAnother
        /// <summary>
        /// Determines if a task has a dependency that is based on the Finish date of another task
        /// </summary>
        /// <param name="task">Task that has a dependency</param>
        /// <returns></returns>
        public bool IsTaskFinishDependentOnAnother(Task task)
        {
            List<Dependency> dependents = null;
            if (Index.TryGetValue(task, out dependents))
            {
                foreach (Dependency dependency in dependents)
                {
                    // Get to task
                    if (dependency.To == task)
                    {
                        // Only dependencies ending at this task are considered. The method returns
                        // true at the first one of either type.
                        if (dependency.Type == DependencyType.FinishToFinish ||
                            dependency.Type == DependencyType.StartToFinish)
                            return true;
                    }
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Set while the collection changed notification is being raised.
        /// </summary>
        internal bool IsRaisingCollectionChanged = false;
    }
}
