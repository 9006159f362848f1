/*
 * Keeps the resources shown in the Gantt view, plus the event data for a newly added task and the
 * resource-assignment types. GanttResourcesCollection keeps an observable list of Resource objects
 * and a name-keyed dictionary in step with it, updating the dictionary in OnCollectionChanged,
 * SetItem and ClearItems and disposing resources as they leave. A Resource gets its name either
 * from a plain value or from a BindableValue built over a binding. ResourceAssignment pairs a
 * resource with capped allocation units, and ResourceAssignmentCollection looks assignments up by
 * resource reference.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Prirador.SharePoint.GanttView.Controls.Gantt.Data
{
    public class GanttResourcesCollection : ObservableCollection<Resource>
    {
        /// <summary>
        /// Keyed by ResourceName at the time an item is added; if two resources share a name, the
        /// later one overwrites the entry, and removing either removes the key.
        /// </summary>
        private readonly Dictionary<string, Resource> _dict = new Dictionary<string, Resource>();

        /// <summary>
        /// Returns null for an unknown name; a null name makes Dictionary.TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public Resource this[string name]
        {
            get
            {
                Resource res;
                if (_dict.TryGetValue(name, out res))
                    return res;
                return null;
            }
        }

        /// <summary>
        /// A Reset notification carries no OldItems, so disposal and dictionary clearing happen
        /// here instead of in OnCollectionChanged; disposal runs first because the items are gone
        /// after base.ClearItems.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (var resource in this)
            {
                resource.Dispose();
            }
            base.ClearItems();
            _dict.Clear();
        }

        /// <summary>
        /// The dictionary is updated before the base call raises CollectionChanged, so subscribers
        /// already see name lookups that match the new contents.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (Resource resource in e.OldItems)
                {
                    _dict.Remove(resource.ResourceName);
                    resource.Dispose();
                }
            }
            if (e.NewItems != null)
            {
                foreach (Resource resource in e.NewItems)
                {
                    _dict[resource.ResourceName] = resource;
                }
            }
            base.OnCollectionChanged(e);
        }

        /// <summary>
        /// Unindexes and disposes the outgoing item, replaces it, then indexes the incoming item
        /// under its own name.
        /// </summary>
        protected override void SetItem(int index, Resource item)
        {
            _dict.Remove(this[index].ResourceName);
            this[index].Dispose();
            base.SetItem(index, item);
            _dict[this[index].ResourceName] = this[index];
        }
    }

    public class NewTaskAddedEventArgs : EventArgs
    {
        public NewTaskAddedEventArgs(Task newtask, Task parent, int childindex)
        {
            NewTask = newtask;
            Parent = parent;
            ChildIndex = childindex;
        }
        /// <summary>
        /// Gets the position of the new task relative to the parent
        /// </summary>
        public int ChildIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the new task 
        /// </summary>
        public Task NewTask
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets the parent for the new task
        /// </summary>
        public Task Parent
        {
            get;
            private set;
        }
    }

    public class Resource : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Holds the combined subscriber delegate; add and remove swap it with
        /// Interlocked.CompareExchange and retry whenever another thread changed it between the
        /// read and the swap.
        /// </summary>
        private PropertyChangedEventHandler _propertyChanged;
        private BindableValue<string> _bindingHelper;
        private object _val;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handler = _propertyChanged;
                PropertyChangedEventHandler assumed;
                do
                {
                    assumed = handler;
                    PropertyChangedEventHandler newhandler = (PropertyChangedEventHandler)Delegate.Combine(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _propertyChanged, newhandler, assumed);
                } while (handler != assumed);
            }
            remove
            {
                PropertyChangedEventHandler handler = _propertyChanged;
                PropertyChangedEventHandler assumed;
                do
                {
                    assumed = handler;
                    PropertyChangedEventHandler newhandler = (PropertyChangedEventHandler)Delegate.Remove(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _propertyChanged, newhandler, assumed);
                } while (handler != assumed);
            }
        }
        public void Dispose()
        {
        }
        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (_propertyChanged != null)
            {
                _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// A string, or any value without a binding, is stored as is and named by its ToString;
        /// otherwise the binding is evaluated against the resource object. A null resource with no
        /// binding leaves _val null, so reading ResourceName then throws NullReferenceException.
        /// </summary>
        public Resource(object resource, System.Windows.Data.Binding binding)
        {
            if (resource is string || binding == null)
            {
                _val = resource;
            }
            else
            {
                _bindingHelper = new BindableValue<string>(resource, binding);
            }
        }
        public override string ToString()
        {
            return ResourceName;
        }

        public string ResourceName
        {
            get
            {
                if (_bindingHelper != null)
                    return _bindingHelper.Value;
                else
                    return _val.ToString();
            }
            // Writes only when a binding exists and the value differs; for plain values the
            // assignment is ignored.
            set
            {
                if (ResourceName != value && _bindingHelper != null)
                {
                    _bindingHelper.Value = value;
                }
            }
        }
    }

    public class ResourceAssignment
    {
        public ResourceAssignment(Resource resource) : this(resource, 100d) { }
        public ResourceAssignment(Resource resource, double allocationUnits) 
        {
            Resource = resource;
            // Caps at 100000 with no lower bound: 250000 becomes 100000, while -5 is kept. The
            // one-argument constructor passes 100.
            AllocationUnits = allocationUnits < 100000 ? allocationUnits : 100000;
        }

        public double AllocationUnits
        {
            get;
            private set;
        }

        public Resource Resource
        {
            get;
            private set;
        }
    }
    public class ResourceAssignmentCollection : ObservableCollection<ResourceAssignment>
    {
        /// <summary>
        /// Compares by reference with a linear scan and returns false on an empty collection.
        /// </summary>
        public bool ContainsResource(Resource resource)
        {
            foreach (var item in this)
            {
                if (item.Resource == resource)
                    return true;
            }
            return false;
        }
    }
}
