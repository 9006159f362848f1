using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;

namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
    /// <summary>
    /// Class defines a task for GanttView
    /// </summary>
    public class TaskInfo : INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Text of the name associated with the task
        /// </summary>
        public string Name
        {
            get { return this._name; }
            set
            {
                // Every setter compares before assigning, so PropertyChanged fires only on a real
                // change; assigning the same value again raises nothing.
                if (this._name != value)
                {
                    this._name = value;
                    OnPropertyChanged("Name");
                }
            }
        }
        private string _name;

        /// <summary>
        /// Indent level for this task to be shown in the TaskListControl
        /// </summary>
        public int IndentLevel
        {
            get { return this._indentLevel; }
            set
            {
                if (this._indentLevel != value)
                {
                    this._indentLevel = value;
                    OnPropertyChanged("IndentLevel");
                }
            }
        }
        private int _indentLevel;

        /// <summary>
        /// Text in Description column which describes the task in short
        /// </summary>
        public string Description
        {
            get { return this._description; }
            set
            {
                if (this._description != value)
                {
                    this._description = value;
                    OnPropertyChanged("Description");
                }
            }
        }
        private string _description;

        /// <summary>
        /// Shows whether a summary task is open or close in the TaskListControl
        /// </summary>
        [Browsable(false)]
        public bool IsOpen
        {
            get
            {
                return this._isOpen;
            }
            set
            {
                if (this._isOpen != value)
                {
                    this._isOpen = value;
                    OnPropertyChanged("IsOpen");
                }
            }
        }
        private bool _isOpen;
        
        /// <summary>
        /// Start time of a task
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                return this._startTime;
            }
            set
            {
                if (this._startTime != value)
                {
                    this._startTime = value;
                    OnPropertyChanged("StartTime");
                }
            }
        }
        private DateTime _startTime;

        /// <summary>
        /// Preferred start time of a task
        /// </summary>
        [Browsable(false)]
        public DateTime PreferredStartTime
        {
            get { return this._preferredStartTime; }
            set
            {
                if (this._preferredStartTime != value)
                {
                    this._preferredStartTime = value;
                    OnPropertyChanged("PreferredStartTime");
                }
            }
        }
        private DateTime _preferredStartTime;
        
        /// <summary>
        /// Duration/Effort value of a task
        /// </summary>
        public TimeSpan Effort {
            get { return this._effort; }
            set
            {
                if (this._effort != value)
                {
                    this._effort = value;
                    OnPropertyChanged("Effort");
                }
            }
        }
        private TimeSpan _effort;
        
        /// <summary>
        /// Percent value of progress of a task
        /// </summary>
        public double ProgressPercent
        {
            get { return this._progressPercent; }
            set
            {
                if (this._progressPercent != value)
                {
                    this._progressPercent = value;
                    OnPropertyChanged("ProgressPercent");
                }
            }
        }
        private double _progressPercent;

        /// <summary>
        /// Resources assigned to a task.
        /// Resources in a string format should be like "ResourceOne;ResourceTwo;ResourceThree"
        /// </summary>
        public string Resources
        {
            get { return this._resources; }
            set
            {
                if (this._resources != value)
                {
                    this._resources = value;
                    OnPropertyChanged("Resources");
                }
            }
        }
        private string _resources;
        
        /// <summary>
        /// ID value of a task
        /// </summary>
        [BrowsableAttribute(false)]
        public int ID {
            get
            {
                return this._id;
            }
            set
            {
                if (this._id != value)
                {
                    this._id = value;
                    OnPropertyChanged("ID");
                }
            }
        }
        private int _id;

        /// <summary>
        /// Indices of a task which are a predecessors of this task.
        /// String in format described in PredecessorCollection
        /// </summary>
        public string PredecessorIndices
        {
            get
            {
                return this._predecessorIndices;
            }
            set
            {
                if (this._predecessorIndices != value)
                {
                    this._predecessorIndices = value;
                    OnPropertyChanged("PredecessorIndices");
                }
            }
        }
        private string _predecessorIndices;

        /// <summary>
        /// Position where a task will appear in a collection.
        /// Used for sorting operation in TaskListControl
        /// </summary>
        [Browsable(false)]
        public int SortOrder
        {
            get
            {
                return this._sortOrder;
            }
            set
            {
                if (this._sortOrder != value)
                {
                    this._sortOrder = value;
                    OnPropertyChanged("SortOrder");
                }
            }
        }
        private int _sortOrder;

        /// <summary>
        /// Count of attachments assigned to a task.
        /// Shows the value in UI
        /// </summary>
        public int Attachments
        {
            get
            {
                return this._attachments;
            }
            set
            {
                if (this._attachments != value)
                {
                    this._attachments = value;
                    OnPropertyChanged("Attachments");
                }
            }
        }
        private int _attachments;

        /// <summary>
        /// Any user-defined object, which can be shown in Tag column.
        /// </summary>
        [Browsable(false)]
        public object Tag
        {
            get
            {
                return this._tag;
            }
            set
            {
                if (this._tag != value)
                {
                    this._tag = value;
                    OnPropertyChanged("Tag");
                }
            }
        }
        private object _tag;

        /// <summary>
        /// Text collected from both "ID" and all items from "Fields" to be searchable in ChartControl
        /// </summary>
        [Browsable(false)]
        public string AllItemsText
        {
            get
            {
                // The search text is built lazily and cached. Only the custom-field indexer clears
                // the cache, so a later change to ID leaves the cached text holding the old ID.
                if (_allText == null)
                {
                    StringBuilder sb = new StringBuilder();
                    // An ID of zero or below is left out of the search text, so only positive IDs
                    // are searchable.
                    if (this.ID > 0) sb.AppendLine(this.ID.ToString());
                    // Null field values are skipped. Each value that remains goes on its own line
                    // through ToString, in dictionary order.
                    foreach(var item in this.CustomFields.Values)
                        if (item != null) sb.AppendLine(item.ToString());
                    _allText = sb.ToString();
                }
                return _allText;
            }
        }
        private string _allText;

        /// <summary>
        /// Array of custom field names and values for a task
        /// </summary>
        [Browsable(false)]
        public Dictionary<string, Object> CustomFields
        {
            // This returns the live dictionary rather than a copy. Writes made directly through it
            // raise no PropertyChanged and do not clear the cached search text; use the indexer
            // for that.
            get { return this._fields; }
        }

        /// <summary>
        /// Gets or sets a custom field.
        /// </summary>
        /// <remarks>
        /// The value of the custom field will not be serialized, the user needs to do that when
        /// SaveTaskInfoCollectionEventArgs event is triggered.
        /// </remarks>
        /// <param name="indexer">The field name.</param>
        [Browsable(false)]
        public Object this[string indexer]
        {
            get
            {
                Object value;
                // A missing field reads as null, so an absent field and a field stored as null
                // look the same here; ContainsCustomFields tells them apart.
                return _fields.TryGetValue(indexer, out value) ? value : null;
            }
            set
            {
                // Value equality via Object.Equals suppresses redundant notifications, but a first
                // assignment of null to a new key still adds the key and notifies.
                if (_fields.ContainsKey(indexer) && Object.Equals(_fields[indexer], value))
                    return;
                _fields[indexer] = value;
                // The event name has the form "Item[name]", such as "Item[Cost]" for field Cost.
                // This matches the indexer-binding path, so bindings to that single field refresh.
                OnPropertyChanged(ItemPrefix + indexer + "]");
                // Any field change can alter the search text, so the cached copy is dropped here
                // and rebuilt on the next read.
                _allText = null;
            }
        }      
        /// <summary>
        /// Check if the object has the specified custom field.
        /// </summary>
        /// <param name="indexer">The field name.</param>
        public bool ContainsCustomFields(string indexer)
        {
            return _fields.ContainsKey(indexer);
        }

        /// <summary>
        /// SharePoint item ID of a task
        /// </summary>
        public int SharePointID
        {
            get
            {
                return this.sharePointId;
            }
            set
            {
                if (this.sharePointId != value)
                {
                    this.sharePointId = value;
                    OnPropertyChanged("SharePointID");
                }
            }
        }
        private int sharePointId;

        [Browsable(false)]
        public AdditionalDataSource DataSource
        {
            get
            {
                return this._dataSource;
            }
            set
            {
                if (this._dataSource != value)
                {
                    this._dataSource = value;
                    OnPropertyChanged("DataSource");
                }
            }
        }
        private AdditionalDataSource _dataSource;
        #endregion

        public TaskInfo()
        {
            // MinValue marks "no preferred start". Setting it in the constructor raises
            // PropertyChanged, but no handler can be attached yet.
            this.PreferredStartTime = DateTime.MinValue;
        }
        public const string ItemPrefix = "Item[";
        private PropertyChangedEventHandler _propertyChanged;

        /// <summary>
        /// Subclasses share this same dictionary. The indexer, CustomFields and AllItemsText all
        /// read it, so replacing it would split their views.
        /// </summary>
        protected Dictionary<string, Object> _fields = new Dictionary<string, Object>();

        #region INotifyPropertyChanged Members

        // Notify of property changes
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Lock-free add: the combined delegate is swapped in only if the field still holds the
            // snapshot it was built from. Otherwise the loop retries, so concurrent subscribers
            // are not lost.
            add
            {
                PropertyChangedEventHandler eh = this._propertyChanged;
                PropertyChangedEventHandler eh2;
                do
                {
                    eh2 = eh;
                    PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)Delegate.Combine(eh2, value);
                    eh = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this._propertyChanged, value2, eh2);
                }
                while (eh != eh2);
            }
            remove
            {
                // This mirrors the add loop. Delegate.Remove on a handler that is not subscribed
                // returns the list unchanged, and the swap then succeeds.
                PropertyChangedEventHandler eh = this._propertyChanged;
                PropertyChangedEventHandler eh2;
                do
                {
                    eh2 = eh;
                    PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)Delegate.Remove(eh2, value);
                    eh = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this._propertyChanged, value2, eh2);
                }
                while (eh != eh2);
            }
        }

        // Raise property changed event
        protected void OnPropertyChanged(string name)
        {
            // The field is read twice. A concurrent remove between the check and the call could
            // leave it null when invoked; copying it to a local first closes that gap.
            if (this._propertyChanged != null)
                this._propertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
