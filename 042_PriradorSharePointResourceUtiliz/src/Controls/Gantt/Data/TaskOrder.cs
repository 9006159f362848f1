/*
 * Builds a linear order of tasks from a dependency collection, placing each dependency's From task
 * ahead of its To task when one of them is added, or when To is found earlier than From. Tasks
 * live in a doubly linked list of OrderNode objects, reached through a dictionary keyed by task,
 * and each node holds a position index that SetIndex renumbers forward along the Next links after
 * every insertion. The constructor merges the dependencies once, in collection order, and
 * enumeration walks from head to tail, yielding the tasks. Tasks named in no dependency never
 * enter the order.
 */
using System.Collections;
using System.Collections.Generic;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data
{
    class TaskOrder : IEnumerable
    {

        /// <summary>
        /// Maps each placed task to its single node, so a task named by several dependencies is
        /// linked only once.
        /// </summary>
        Dictionary<Task, OrderNode> dict = new Dictionary<Task, OrderNode>();
        OrderNode head;
        OrderNode tail;
        DependenciesCollection deps;
        HashSet<Dependency> merging = new HashSet<Dependency>();

        public TaskOrder(DependenciesCollection deps)
        {
            this.deps = deps;
            foreach (Dependency dep in deps)
            {
                this.MergeDependency(dep);
            }

        }

        /// <summary>
        /// Links the node after the tail, and an empty list makes it both head and tail at index 0.
        /// Example: with the tail at index 4, the new node gets 5.
        /// </summary>
        internal void AppendNode(OrderNode tn)
        {
            if (head == null)
            {
                head = tail = tn;
                tn.SetIndex(0);
                return;
            }

            tail.Next = tn;
            tn.Previous = tail;

            tn.SetIndex(tail.Index + 1);
            tail = tn;

        }

        /// <summary>
        /// Dependency attachment algorithm:
        /// 1) If neither to or from exist, append them.
        /// 2) If only one of them exists, insert the other one before or after it.
        /// 3) If both exist and to comes before from, move from in front of to and merge the other predecessors of from again.
        /// </summary>
        private void MergeDependency(Dependency dep)
        {
            OrderNode fromNode = null;

            if (dict.ContainsKey(dep.From))
            {
                fromNode = dict[dep.From];
            }

            OrderNode toNode = null;
            if (dict.ContainsKey(dep.To))
            {
                toNode = dict[dep.To];
            }

            if (fromNode == null)
            {
                if (toNode == null)
                {
                    OrderNode t = new OrderNode(dep.From);

                    dict[dep.From] = t;
                    this.AppendNode(t);

                    t = new OrderNode(dep.To);
                    dict[dep.To] = t;
                    this.AppendNode(t);
                }
                else
                {
                    OrderNode t = new OrderNode(dep.From);

                    dict[dep.From] = t;
                    // From has no node yet, so it goes directly in front of To, and SetIndex then
                    // shifts To and every node behind it one index higher.
                    this.InsertBefore(t, toNode);
                }
            }
            else
            {

                if (toNode == null)
                {
                    OrderNode t = new OrderNode(dep.To);

                    dict[dep.To] = t;
                    this.InsertAfter(t, fromNode);
                }
                else
                {
                    // Only an inverted pair is moved; when From already precedes To, nothing
                    // changes.
                    if (toNode.Index < fromNode.Index)
                    {
                        this.InsertBefore(fromNode, toNode);
                        // From's own predecessors are merged again so they move in front of From's
                        // new place. Dependencies already being merged further up are skipped, so a
                        // cyclic dependency set still ends.
                        merging.Add(dep);
                        foreach (Dependency d in deps.GetPredecessors(fromNode.ScheduledTask))
                        {
                            if (d != dep && !merging.Contains(d))
                            {
                                MergeDependency(d);
                            }
                        }
                        merging.Remove(dep);
                    }

                }

            }

        }

        /// <summary>
        /// Splices addMe between anchor and anchor's old Next, and makes it the tail when anchor
        /// was last. It does not unlink addMe first, and its only caller passes a freshly created
        /// node. The new index is anchor's plus one, and SetIndex carries the renumbering down the
        /// rest of the list.
        /// </summary>
        internal void InsertAfter(OrderNode addMe, OrderNode anchor)
        {
            addMe.Next = anchor.Next;
            addMe.Previous = anchor;

            if (anchor.Next != null)
            {
                anchor.Next.Previous = addMe;
            }

            anchor.Next = addMe;

            if (addMe.Next == null)
            {
                tail = addMe;
            }

            addMe.SetIndex(addMe.Previous.Index + 1);
        }
        /// <summary>
        /// Unlinks addMe from its current place if it has one, so it can also move a node already
        /// in the list, then links it in front of anchor. With no predecessor it becomes head at
        /// index 0; otherwise it takes its predecessor's index plus one. Example: moving D before B
        /// in A0 B1 C2 D3 gives A0 D1 B2 C3, with C as the new tail.
        /// </summary>
        internal void InsertBefore(OrderNode addMe, OrderNode anchor)
        {
            if (addMe.Previous != null)
            {
                addMe.Previous.Next = addMe.Next;
            }

            if (addMe.Next != null)
            {
                addMe.Next.Previous = addMe.Previous;
            }

            // A node moved away from the end leaves its predecessor as the tail; this must happen
            // before addMe's links are overwritten below.
            if (addMe == tail)
            {
                tail = addMe.Previous;
            }

            addMe.Next = anchor;
            addMe.Previous = anchor.Previous;

            if (anchor.Previous != null)
            {
                anchor.Previous.Next = addMe;
            }

            anchor.Previous = addMe;

            if (addMe.Previous != null)
            {
                addMe.SetIndex(addMe.Previous.Index + 1);
            }
            else
            {
                head = addMe;
                addMe.SetIndex(0);
            }
        }

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return new OrderEnumerator(this);
        }

        #endregion

        internal class OrderNode
        {

            /// <summary>
            /// -1 marks a node not yet placed, so the first SetIndex call always stores a value and
            /// starts the renumbering.
            /// </summary>
            private int index = -1;

            public int Index
            {
                get { return index; }
            }

            public OrderNode Previous
            {
                get { return previous; }
                set { previous = value; }
            }
            public OrderNode Next
            {
                get { return next; }
                set { next = value; }
            }
            OrderNode previous, next;


            Task task;

            /// <summary>
            /// Stores the index and passes index + 1 to the next node. The walk stops at the list
            /// end or at the first node whose index already matches.
            /// </summary>
            public void SetIndex(int index)
            {
                if (this.index != index)
                {
                    this.index = index;
                    if (this.Next != null)
                    {
                        this.Next.SetIndex(this.index + 1);
                    }
                }
            }
            public OrderNode(Task t)
            {
                ScheduledTask = t;
            }

            public Task ScheduledTask
            {
                get { return task; }
                set { task = value; }
            }
        }

        /// <summary>
        /// Walks the list through Next links. A null current node means "before the start", so the
        /// first MoveNext goes to head and Reset returns to that state.
        /// </summary>
        private class OrderEnumerator : IEnumerator
        {
            TaskOrder dd;
            OrderNode currentNode;
            public OrderEnumerator(TaskOrder dd)
            {
                this.dd = dd;
            }

            #region IEnumerator Members

            public object Current
            {
                get
                {
                    // Reading this before the first MoveNext, or after MoveNext returns false,
                    // dereferences a null node and throws.
                    return currentNode.ScheduledTask;
                }
            }

            public bool MoveNext()
            {
                if (currentNode == null)
                {
                    currentNode = dd.head;
                }
                else
                {
                    currentNode = currentNode.Next;
                }

                return (currentNode != null);
            }

            public void Reset()
            {
                currentNode = null;
            }

            #endregion
        }

    }
}
