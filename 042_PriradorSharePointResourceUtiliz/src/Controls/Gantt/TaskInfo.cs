/*
 * Holds one task's typed properties plus a string-keyed dictionary of extra field values, and
 * every settable property raises PropertyChanged. Each setter compares the new value with the
 * stored one and stores and notifies only on a change. The indexer reports its key as "Item[key]",
 * the form ItemPrefix begins. AllItemsText joins the ID and the non-null field values into one
 * cached string, and only the indexer's setter clears that cache.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Text;

	public class TaskInfo : INotifyPropertyChanged
	{
		/// <summary>
		/// Start of the property name the indexer setter raises: key Priority is announced as
		/// "Item[Priority]", so a listener can test names against this prefix to pick out
		/// custom-field changes.
		/// </summary>
		public const string ItemPrefix = "Item[";
		private string _allItemsText;
		private int _attachments;
		/// <summary>
		/// Created in the constructor; protected, so derived types can read and write it directly
		/// as well.
		/// </summary>
		protected Dictionary<string, object> _fields;
		private string _name;
		private int _outlineLevel;
		private bool _expanded;
		private DateTime _plannedStart;
		private DateTime _plannedStartTime;
		private TimeSpan _effort;
		private double _progressPercent;
		private string _resources;
		private int _id;
		private string _predecessor;
		private int _orderBy;
		private string _description;
		private object _tag;
		private int _sharePointID;
		private AdditionalDataSource _dataSource;
		/// <summary>
		/// Returns the live dictionary, so writes made through it raise no PropertyChanged and do
		/// not reset the AllItemsText cache.
		/// </summary>
		[Browsable(false)]
		public Dictionary<string, object> CustomFields
		{
			get
			{
				return this._fields;
			}
		}
		/// <summary>
		/// Reading a missing key yields null, the same as a key stored with null;
		/// ContainsCustomFields tells the two apart.
		/// </summary>
		[Browsable(false)]
		public object this[string indexer]
		{
			get
			{
				object fieldValue;
				if (!this._fields.TryGetValue(indexer, out fieldValue))
				{
					return null;
				}
				return fieldValue;
			}
			set
			{
				// A new key is stored and announced even when the value is null, because
				// ContainsKey fails first. An existing key is rewritten only when object.Equals
				// reports a different value, so setting 5 over a stored 5 does nothing.
				if (!this._fields.ContainsKey(indexer) || !object.Equals(_fields[indexer], value))
				{
					this._fields[indexer] = value;
					this.OnPropertyChanged("Item[" + indexer + "]");
					// Drops the cached AllItemsText so the next read rebuilds it with the new
					// value.
					this._allItemsText = null;
				}
			}
		}
		public bool ContainsCustomFields(string indexer)
		{
			return this._fields.ContainsKey(indexer);
		}
		public event PropertyChangedEventHandler PropertyChanged;
		public TaskInfo()
		{
			this._plannedStartTime = DateTime.MinValue;
			this._fields = new Dictionary<string, object>();
		}
		/// <summary>
		/// Raises PropertyChanged with this object as sender, and does nothing when no handler is
		/// attached.
		/// </summary>
		protected void OnPropertyChanged(string name)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
		public string Description
		{
			get
			{
				return this._description;
			}
			set
			{
				if (this._description != value)
				{
					this._description = value;
					this.OnPropertyChanged("Description");
				}
			}
		}
		public TimeSpan Effort
		{
			get
			{
				return this._effort;
			}
			set
			{
				if (this._effort != value)
				{
					this._effort = value;
					this.OnPropertyChanged("Effort");
				}
			}
		}
		[Browsable(false)]
		public int ID
		{
			get
			{
				return this._id;
			}
			set
			{
				if (this._id != value)
				{
					this._id = value;
					this.OnPropertyChanged("ID");
				}
			}
		}
		public int IndentLevel
		{
			get
			{
				return this._outlineLevel;
			}
			set
			{
				if (this._outlineLevel != value)
				{
					this._outlineLevel = value;
					this.OnPropertyChanged("IndentLevel");
				}
			}
		}
		[Browsable(false)]
		public bool IsOpen
		{
			get
			{
				return this._expanded;
			}
			set
			{
				if (this._expanded != value)
				{
					this._expanded = value;
					this.OnPropertyChanged("IsOpen");
				}
			}
		}
		public string Name
		{
			get
			{
				return this._name;
			}
			set
			{
				// String != compares contents, so assigning an equal but separate string instance
				// raises nothing.
				if (this._name != value)
				{
					this._name = value;
					this.OnPropertyChanged("Name");
				}
			}
		}
		public string PredecessorIndices
		{
			get
			{
				return this._predecessor;
			}
			set
			{
				if (this._predecessor != value)
				{
					this._predecessor = value;
					this.OnPropertyChanged("PredecessorIndices");
				}
			}
		}
		[Browsable(false)]
		public DateTime PreferredStartTime
		{
			get
			{
				return this._plannedStartTime;
			}
			set
			{
				if (this._plannedStartTime != value)
				{
					this._plannedStartTime = value;
					this.OnPropertyChanged("PreferredStartTime");
				}
			}
		}
		public double ProgressPercent
		{
			get
			{
				return this._progressPercent;
			}
			set
			{
				// Plain != on doubles means assigning NaN raises PropertyChanged every time,
				// because NaN never equals itself.
				if (this._progressPercent != value)
				{
					this._progressPercent = value;
					this.OnPropertyChanged("ProgressPercent");
				}
			}
		}
		public string Resources
		{
			get
			{
				return this._resources;
			}
			set
			{
				if (this._resources != value)
				{
					this._resources = value;
					this.OnPropertyChanged("Resources");
				}
			}
		}
		[Browsable(false)]
		public int SortOrder
		{
			get
			{
				return this._orderBy;
			}
			set
			{
				if (this._orderBy != value)
				{
					this._orderBy = value;
					this.OnPropertyChanged("SortOrder");
				}
			}
		}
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
					this.OnPropertyChanged("Attachments");
				}
			}
		}
		public DateTime StartTime
		{
			get
			{
				return this._plannedStart;
			}
			set
			{
				if (this._plannedStart != value)
				{
					this._plannedStart = value;
					this.OnPropertyChanged("StartTime");
				}
			}
		}
		[Browsable(false)]
		public object Tag
		{
			get
			{
				return this._tag;
			}
			set
			{
				// Object != compares references, so a boxed value equal to the stored one still
				// counts as a change: assigning 5 and then 5 again raises Tag twice.
				if (this._tag != value)
				{
					this._tag = value;
					this.OnPropertyChanged("Tag");
				}
			}
		}
		/// <summary>
		/// Built on the first read and kept until the indexer changes a field. It holds the ID on
		/// its own line when the ID is positive, then the ToString of each non-null custom value on
		/// its own line, in dictionary order. With ID 7 and fields {A:"x", B:null} it yields "7", a
		/// newline, "x", a newline.
		/// </summary>
		[Browsable(false)]
		public string AllItemsText
		{
			get
			{
				if (this._allItemsText == null)
				{
					StringBuilder builder = new StringBuilder();
					// IDs of zero or below, including the default 0, are left out.
					if (this.ID > 0)
					{
						builder.AppendLine(this.ID.ToString());
					}
					foreach (object fieldValue in this.CustomFields.Values)
					{
						if (fieldValue != null)
						{
							builder.AppendLine(fieldValue.ToString());
						}
					}
					this._allItemsText = builder.ToString();
				}
				return this._allItemsText;
			}
		}
		public int SharePointID
		{
			get
			{
				return this._sharePointID;
			}
			set
			{
				if (this._sharePointID != value)
				{
					this._sharePointID = value;
					this.OnPropertyChanged("SharePointID");
				}
			}
		}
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
					this.OnPropertyChanged("DataSource");
				}
			}
		}
	}
}
