/*
 * Puts the tasks of a DependenciesCollection in order and enumerates them in that order. Each
 * dependency is placed with its From task ahead of its To task. The constructor passes every
 * dependency to AddDependency, which keeps one Procedure node per task in a dictionary and links
 * the nodes into a doubly linked list with first and last ends. Each node carries an index, which
 * AddDependency compares to find a successor that sits ahead of its predecessor. Enumeration
 * starts at the first node and follows Next links, yielding tasks.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Prirador.SharePoint.GanttView.Controls.Gantt.Data
{
    internal class DependenciesIterator : IEnumerable
    {
        /// <summary>
        /// A list node for one task. Last and Next link it to its neighbours, and Index gives its
        /// position; the index is -1 until the node is placed.
        /// </summary>
        internal class Procedure
        {
            public Procedure(Task task)
            {
                Task = task;
            }

            /// <summary>
            /// Renumbers forward along Next links and stops at the first node whose index already
            /// equals the value it would get. Example: giving a node 2 sets its Next to 3 and that
            /// node's Next to 4.
            /// </summary>
            public void SetIndex(int index)
            {
                if (_index != index)
                {
                    _index = index;
                    if (Next != null)
                        Next.SetIndex(_index + 1);
                }
            }
            public Procedure Last
            {
                get { return _last; }
                set { _last = value; }
            }
            private Procedure _last;
            public Procedure Next
            {
                get { return _next; }
                set { _next = value; }
            }

            private Procedure _next;
            public Task Task
            {
                get { return _task; }
                set { _task = value; }
            }
            private Task _task;

            public int Index
            {
                get { return _index; }
            }
            private int _index = -1;

        }

        /// <summary>
        /// Walks the nodes but yields each node's Task, so callers see tasks rather than nodes.
        /// </summary>
        private class ProcedureEnumerator : IEnumerator
        {
            public ProcedureEnumerator(DependenciesIterator dependenciesIterator)
            {
                _dependenciesIterator = dependenciesIterator;
            }


            public object Current
            {
                get
                {
                    return _currentProcedure.Task;
                }
            }

            /// <summary>
            /// A null current node means enumeration has not started, so the first call takes the
            /// first node. Later calls step to Next, and the method returns false once the tail has
            /// been passed.
            /// </summary>
            public bool MoveNext()
            {
                if (_currentProcedure == null)
                    _currentProcedure = _dependenciesIterator._first;
                else
                {
                    _currentProcedure = _currentProcedure.Next;
                }
                return _currentProcedure != null;
            }

            /// <summary>
            /// Clearing the current node makes the next MoveNext start again from the first node.
            /// </summary>
            public void Reset()
            {
                _currentProcedure = null;
            }
            private DependenciesIterator _dependenciesIterator;
            private Procedure _currentProcedure;
        }
        /// <summary>
        /// On an empty list, the node becomes both first and last with index 0. Otherwise it gets
        /// the old tail's index plus one.
        /// </summary>
        internal void Add(Procedure newProc)
        {
            if (_first == null)
            {
                _first = _last = newProc;
                newProc.SetIndex(0);
            }
            else
            {
                // Add in at the end.
                _last.Next = newProc;
                newProc.Last = _last;
                newProc.SetIndex(_last.Index + 1);
                _last = newProc;
            }

        }
        /// <summary>
        /// Splices newProc in right after proc and moves the tail if proc was last. It then takes
        /// proc's index plus one, and the nodes after it are renumbered.
        /// </summary>
        internal void AddAfter(Procedure newProc, Procedure proc)
        {
            newProc.Next = proc.Next;
            newProc.Last = proc;
            if (proc.Next != null)
                proc.Next.Last = newProc;
            proc.Next = newProc;
            if (newProc.Next == null)
                _last = newProc;
            newProc.SetIndex(newProc.Last.Index + 1);
        }

        /// <summary>
        /// Unlinks newProc from its current place, then links it directly before proc. If proc had
        /// no predecessor, newProc becomes the first node with index 0.
        /// </summary>
        internal void MoveBefore(Procedure proc, Procedure newProc)
        {
            if (newProc.Last != null)
                newProc.Last.Next = newProc.Next;
            if (newProc.Next != null)
                newProc.Next.Last = newProc.Last;
            if (newProc == _last)
                _last = newProc.Last;

            newProc.Next = proc;
            newProc.Last = proc.Last;
            if (proc.Last != null)
                proc.Last.Next = newProc;
            proc.Last = newProc;

            if (newProc.Last != null)
                newProc.SetIndex(newProc.Last.Index + 1);
            else
            {
                _first = newProc;
                newProc.SetIndex(0);
            }


        }

        /// <summary>
        /// Gives a task shared by several dependencies a single node.
        /// </summary>
        private Dictionary<Task, Procedure> _allProcedures = new Dictionary<Task, Procedure>();

        public DependenciesIterator(DependenciesCollection collection)
        {
            _collection = collection;

            foreach (Dependency d in collection)
            {
                AddDependency(d);
            }
        }

        /// <summary>
        /// Neither task known: From and then To are appended. Only To known: a new From node goes
        /// just before To. Only From known: a new To node goes just after From. Both known with To
        /// ahead (say To at 1, From at 4): From moves before To, and From's other predecessors are
        /// placed again so they move ahead of it.
        /// </summary>
        private void AddDependency(Dependency d)
        {
            Procedure fromProc = null;
            if (!_allProcedures.TryGetValue(d.From, out fromProc))
                fromProc = null;

            Procedure toProc = null;
            if (!_allProcedures.TryGetValue(d.To, out toProc))
                toProc = null;

            if (fromProc == null)
            {
                if (toProc == null)
                {
                    // Dependency comes with Tasks.
                    Procedure fromAdd = new Procedure(d.From);
                    _allProcedures[d.From] = fromAdd;
                    Add(fromAdd);

                    Procedure toAdd = new Procedure(d.To);
                    _allProcedures[d.To] = toAdd;
                    Add(toAdd);
                }
                else
                {
                    // Dependency comes with From
                    Procedure fromAdd = new Procedure(d.From);
                    _allProcedures[d.From] = fromAdd;
                    MoveBefore(toProc, fromAdd);
                }
            }
            else
            {
                if (toProc == null)
                {
                    // Dependency to task comes with From task
                    Procedure toAdd = new Procedure(d.To);
                    _allProcedures[d.To] = toAdd;
                    AddAfter(toAdd, fromProc);
                }
                else
                {
                    // Add successor
                    if (toProc.Index < fromProc.Index)
                    {
                        // Move From before To.
                        MoveBefore(toProc, fromProc);

                        // Add predecessors again...
                        foreach (Dependency successor in _collection.GetPredecessors(fromProc.Task))
                        {
                            // The dependency being handled is skipped so it is not placed a second
                            // time.
                            if (successor != d)
                                this.AddDependency(successor);
                        }

                    }
                }
            }
        }

        public IEnumerator GetEnumerator()
        {
            return new ProcedureEnumerator(this);
        }
        private Procedure _first;

        private Procedure _last;
        private DependenciesCollection _collection;
    }
}
