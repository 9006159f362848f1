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
    public class TaskInfoInterval : INotifyPropertyChanged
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
                // Setters raise PropertyChanged only when the value actually differs, so
                // reassigning an equal value is silent.
                if (this._name != value)
                {
                    this._name = value;
                    OnPropertyChanged("Name");
                }
            }
        }
        private string _name;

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
                // The text is cached until a custom field changes through the indexer. Changing ID
                // after the first read leaves the old ID in the cache.
                if (_allText == null)
                {
                    StringBuilder sb = new StringBuilder();
                    // IDs of zero or below are not included in the searchable text.
                    if (this.ID > 0) sb.AppendLine(this.ID.ToString());
                    // Null field values are skipped. The others are emitted one per line in
                    // dictionary enumeration order.
                    foreach (var item in this.CustomFields.Values)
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
            // This exposes the live dictionary. Edits made through it bypass notification and
            // leave the cached search text unchanged.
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
                // An absent key and a stored null both read as null.
                return _fields.TryGetValue(indexer, out value) ? value : null;
            }
            set
            {
                // An equal value assigned to an existing key is ignored. A new key is always
                // stored and notified, even with a null value.
                if (_fields.ContainsKey(indexer) && Object.Equals(_fields[indexer], value))
                    return;
                _fields[indexer] = value;
                // The name "Item[field]" lets indexer bindings for that single field refresh.
                OnPropertyChanged(ItemPrefix + indexer + "]");
                // The search text depends on the field values, so the cache is invalidated on
                // every stored change.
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
        #endregion

        public TaskInfoInterval()
        {
            // MinValue stands for "no preferred start". No listener can exist yet, so this
            // notification reaches nobody.
            this.PreferredStartTime = DateTime.MinValue;
        }
        public const string ItemPrefix = "Item[";
        private PropertyChangedEventHandler _propertyChanged;

        protected Dictionary<string, Object> _fields = new Dictionary<string, Object>();

        #region INotifyPropertyChanged Members

        // Notify of property changes
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // Compare-and-swap loop: it retries until the combined delegate replaces exactly
                // the snapshot it was built from, so racing subscriptions are kept.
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
            // The handler field is read separately for the check and the call. A removal in
            // between can make the call hit null.
            if (this._propertyChanged != null)
                this._propertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
