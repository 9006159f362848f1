using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace Prirador.SharePoint.GanttView.Controls.Gantt.Data
{
    /// <summary>
    /// Represents a collection of task dependencies.
    /// </summary>   
    public class DependenciesCollection : ObservableCollection<Dependency>
    {
        internal bool _isNotifying;
        /// <summary>
        /// Every dependency is listed under both its From and its To task, so one lookup gives a
        /// task's predecessors and successors together.
        /// </summary>
        private Dictionary<Task, List<Dependency>> _dependenciesInformation = new Dictionary<Task, List<Dependency>>();

        /// <summary>
        /// A dependency from a task to itself is added twice to that task's list, and
        /// RemoveFromDependenciesInformation removes it twice as well.
        /// </summary>
        private void AddToDependenciesInformation(Dependency dependency)
        {
            Task from = dependency.From;
            Task to = dependency.To;

            if (!_dependenciesInformation.ContainsKey(from))
            {
                _dependenciesInformation[from] = new List<Dependency>();
            }
            _dependenciesInformation[from].Add(dependency);

            if (!_dependenciesInformation.ContainsKey(to))
            {
                _dependenciesInformation[to] = new List<Dependency>();
            }
            _dependenciesInformation[to].Add(dependency);
        }

        /// <summary>
        /// Assumes the dependency was indexed before; a dependency that was never added throws
        /// KeyNotFoundException. Empty lists are dropped so the indexer returns null rather than an
        /// empty list.
        /// </summary>
        private void RemoveFromDependenciesInformation(Dependency dependency)
        {
            Task from = dependency.From;
            Task to = dependency.To;
            _dependenciesInformation[from].Remove(dependency);
            if (_dependenciesInformation[from].Count == 0)
                _dependenciesInformation.Remove(from);
            _dependenciesInformation[to].Remove(dependency);
            if (_dependenciesInformation[to].Count == 0)
                _dependenciesInformation.Remove(to);
        }

        /// <summary>
        /// Walks backwards from predecessor and returns true if task is found among its
        /// predecessors; with onlyDirect false it follows the whole chain. Tasks already visited
        /// are skipped, so a cycle in the links still ends.
        /// </summary>
        private bool HasPredecessorsRecursively(Task task, Task predecessor, bool onlyDirect, HashSet<Task> visited = null)
        {
            visited = visited ?? new HashSet<Task>();
            if (!visited.Add(predecessor))
                return false;
            foreach (Dependency dep in GetPredecessors(predecessor))
            {
                if (dep.From == task)
                    return true;
                if (!onlyDirect)
                {
                    if (HasPredecessorsRecursively(task, dep.From, onlyDirect, visited))
                        return true;
                }
            }
            return false;
        }

        private void BeforeRemoveFromCollection(Dependency e)
        {
        }

        private void AfterAddedToCollection(Dependency e)
        {
        }

        #region Overrides

        /// <summary>
        /// Clears the items.
        /// </summary>
        protected override void ClearItems()
        {
            // Each dependency is disposed before the base clear, because Reset carries no OldItems
            // and OnCollectionChanged would not dispose them.
            foreach (Dependency dependency in this)
            {
                dependency.Dispose();
            }


            base.ClearItems();
            // Cleared after base.ClearItems, so the index is emptied even though the Reset
            // notification removes nothing from it.
            _dependenciesInformation.Clear();
        }

        /// <summary>
        /// Removes all dependencies leading to the specified task.
        /// </summary>
        /// <param name="to"></param>
        public void ClearDependencies(Task to)
        {
            // GetPredecessors returns a copy, so removing items while looping is allowed; each
            // removal raises OnCollectionChanged, which unindexes and disposes the dependency.
            foreach (Dependency dependency in GetPredecessors(to))
            {
                base.Remove(dependency);
            }
        }

        /// <summary>
        /// Determines whether a dependency exists between the two tasks in either direction.
        /// </summary>
        /// <param name="task1"></param>
        /// <param name="task2"></param>
        /// <param name="onlyDirect"></param>
        /// <returns></returns>
        public bool DoesDependencyExist(Task task1, Task task2, bool onlyDirect)
        {
            // Checks both directions, so the order of task1 and task2 does not matter.
            if (HasPredecessorsRecursively(task1, task2, onlyDirect) || HasPredecessorsRecursively(task2, task1, onlyDirect))
                return true;

            return false;
        }

        /// <summary>
        /// Gets the dependencies leading to the specified task.
        /// </summary>
        /// <param name="to"></param>
        /// <returns></returns>
        public IList<Dependency> GetPredecessors(Task to)
        {
            // The indexer returns null for a task with no dependencies; that case gives an empty
            // result list.
            var dependencies = this[to];
            IList<Dependency> result = new List<Dependency>();
            if (dependencies != null)
            {
                foreach (Dependency dep in dependencies)
                {
                    if (dep.To == to)
                        result.Add(dep);
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the dependencies starting at the specified task.
        /// </summary>
        /// <param name="from"></param>
        /// <returns></returns>
        public IList<Dependency> GetSuccessors(Task from)
        {
            var dependencies = this[from];
            IList<Dependency> result = new List<Dependency>();
            if (dependencies != null)
            {
                foreach (Dependency dep in dependencies)
                {
                    if (dep.From == from)
                        result.Add(dep);
                }
            }
            return result;
        }

        /// <summary>
        /// Determines whether the finish of the task depends on another task.
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public bool IsTaskFinishDependentOnAnother(Task task)
        {
            List<Dependency> list;
            if (_dependenciesInformation.TryGetValue(task, out list))
            {
                foreach (Dependency dependency in list)
                {
                    // Only links that end at this task and are FinishToFinish or StartToFinish fix
                    // its finish.
                    if ((dependency.To == task) && (dependency.Type == DependencyType.FinishToFinish || dependency.Type == DependencyType.StartToFinish))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Called when [collection changed].
        /// </summary>
        /// <param name="e">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        protected override void OnCollectionChanged(
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Old items are handled before new ones; a Replace is unindexed and disposed by SetItem,
            // so it is not handled here. Disposing also shifts the former successor back to its
            // preferred start.
            if (e.OldItems != null && e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Replace)
            {
                foreach (Dependency dependency in e.OldItems)
                {
                    BeforeRemoveFromCollection(dependency);
                    RemoveFromDependenciesInformation(dependency);
                    dependency.Dispose();
                }
            }
            if (e.NewItems != null && e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Replace)
            {
                foreach (Dependency dependency in e.NewItems)
                {
                    AddToDependenciesInformation(dependency);
                    AfterAddedToCollection(dependency);
                }
            }
            try
            {
                // The flag is true only while subscribers are being notified, and finally resets
                // it even if a handler throws.
                _isNotifying = true;
                base.OnCollectionChanged(e);
            }
            finally
            {
                _isNotifying = false;
            }
        }

        /// <summary>
        /// Sets the item.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="item">The item.</param>
        protected override void SetItem(int index, Dependency item)
        {
            // The old item is unindexed and disposed before the base replace; the Replace event
            // it raises is not handled again in OnCollectionChanged.
            RemoveFromDependenciesInformation(base[index]);
            base[index].Dispose();
            base.SetItem(index, item);
            AddToDependenciesInformation(base[index]);
        }

        #endregion

        /// <summary>
        /// Gets the dependencies of the specified task.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1043:UseIntegralOrStringArgumentForIndexers")]
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public IList<Dependency> this[Task task]
        {
            get
            {
                List<Dependency> list;
                if (_dependenciesInformation.TryGetValue(task, out list))
                {
                    // Read-only view of the live list; callers cannot change the index through it.
                    return list.AsReadOnly();
                }
                return null;
            }
        }
    }
}
