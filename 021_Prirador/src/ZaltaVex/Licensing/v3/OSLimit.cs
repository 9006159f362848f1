/*
 * Limits a license to machines whose operating system matches configured records, and stores those
 * records as XML. OSLimit keeps an allowed and a restricted OSRecordCollection. Validate and Peek
 * both call IsMachineAllowed, which compares OSRecord.ThisMachine against both lists before
 * deferring to the base Limit. Edits to either list are forwarded through OnCollectionChanged
 * under the matching property name, and MakeReadOnly freezes both lists along with the limit.
 * OSRecordCollection is a typed wrapper over the inner list of WithEventsCollection.
 */
using RetryPolicy = ZaltaVex.Licensing.v3.LicenseSaveType;
using ProtectedLicenseContext = ZaltaVex.Licensing.v3.SecureLicenseContext;
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	public class OSLimit : Limit
	{
		/// <summary>
		/// Records that permit a machine; when this list is empty, every OS not in the restricted
		/// list passes.
		/// </summary>
		private OSRecordCollection _allowed;
		private OSRecordCollection _restricted;

		public OSLimit()
		{
			// The handlers are attached once here, and the fields are assigned nowhere else, so
			// later edits to either list keep being reported.
			_allowed = new OSRecordCollection();
			_allowed.Changed +=  new CollectionEventHandler(this.OnAllowedChanged);
			_restricted = new OSRecordCollection();
			_restricted.Changed +=  new CollectionEventHandler(this.OnRestrictedChanged);
		}
		
		private void OnRestrictedChanged(object sender, CollectionEventArgs e)
		{
			// The name passed matches the public property that exposes the list, so listeners can
			// tell which list changed.
			OnCollectionChanged(sender, "RestrictedOSList", e);
		}
		private void OnAllowedChanged(object sender, CollectionEventArgs e)
		{
			OnCollectionChanged(sender, "AllowedOSList", e);
		}
		public override string Description
		{
			get
			{
				return SR.GetString("M_OSLimitDescription");
			}
		}
		public override string Name
		{
			get
			{
				return "OS";
			}
		}
		public OSRecordCollection AllowedOSList
		{
			get
			{
				return _allowed;
			}
		}
		public OSRecordCollection RestrictedOSList
		{
			get
			{
				return _restricted;
			}
		}
		public override ValidationResult Validate(ProtectedLicenseContext context)
		{
			if (IsMachineAllowed(context)) return base.Validate(context);
			return context.ReportError("E_OSNotAllowed", this);
		}
		
		/// <summary>
		/// Restricted records take precedence, so a machine matching both lists is rejected.
		/// Examples: both lists empty gives true; one allowed record that does not match this
		/// machine gives false.
		/// </summary>
		protected bool IsMachineAllowed(ProtectedLicenseContext context)
		{
			var val = OSRecord.ThisMachine;
			foreach (OSRecord rec in this._restricted)
			{
				if (val.Matches(rec)) return false;
			}
			if (this._allowed.Count == 0) return true;
			foreach (OSRecord rec in this._allowed)
			{
				if (val.Matches(rec)) return true;
			}
			return false;
		}
		public override PeekResult Peek(ProtectedLicenseContext context)
		{
			if (!IsMachineAllowed(context)) return PeekResult.Invalid;
			return base.Peek(context);
		}

		protected override bool ReadFromXml(XmlReader reader) 
		{
			// Clearing rather than creating new collections keeps the Changed handlers from the
			// constructor attached.
			this._restricted.Clear();
			this._allowed.Clear();
			// A self-closing element has no children; the reader is moved past it and both lists
			// stay empty.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();
			while (!reader.EOF)
			{
				// Unknown child elements are skipped. The first node that is not a start element,
				// normally the closing tag, is consumed and ends the loop.
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Allowed":
							if (!ReadRecords(this._allowed, reader)) return false;
							break;
						case "Restricted":
							if (!ReadRecords(this._restricted, reader)) return false;
							break;
						case "Limit":
							if (!ReadChildLimit(reader)) return false;
							break;
						default:
							reader.Skip();
							break;
					}
				}
				else
				{
					reader.Read();
					break;
				}
			}
			return true;
		}
		
		private static bool ReadRecords(OSRecordCollection records, XmlReader reader)
		{
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					if (reader.Name == "OSRecord")
					{
						var val = new OSRecord();
						// A record that fails to read aborts the whole read, and the records added
						// before it stay in the list.
						if (!val.ReadXml(reader)) return false;
						records.AddRecord(val);
					}
					else reader.Skip();
				}
				else
				{
					reader.Read();
					break;
				}
			}
			return true;
		}

		protected override bool WriteToXml(XmlWriter writer, RetryPolicy policy)
		{
			// Empty lists produce no element, and ReadFromXml reads a missing element back as an
			// empty list, so the meaning survives a round trip.
			if (this._allowed.Count > 0)
			{
				writer.WriteStartElement("Allowed");
				foreach (OSRecord val in this._allowed)
				{
					if (!val.WriteXml(writer)) return false;
				}
				writer.WriteEndElement();
			}
			if (this._restricted.Count > 0)
			{
				writer.WriteStartElement("Restricted");
				foreach (OSRecord val in this._restricted)
				{
					if (!val.WriteXml(writer)) return false;
				}
				writer.WriteEndElement();
			}
			return true;
		}
		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();
			this._allowed.MakeReadOnly();
			this._restricted.MakeReadOnly();
		}
	}

	[Serializable]
	public sealed class OSRecordCollection : WithEventsCollection 
	{
		#region Methods
		public OSRecordCollection()
		{
		}
		#endregion

		#region Properties
		public OSRecord this[int index]
		{
			get
			{	
				// The as cast yields null if the slot holds anything other than an OSRecord.
				return this.List[index] as OSRecord;
			}
			set
			{
				this.List[index] = value;
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Add a OSRecord to the OSRecordCollection
		/// </summary>
		/// <param name="item">OSRecord</param>
		/// <returns>Index</returns>
		public int AddRecord(OSRecord item)
		{
			return List.Add(item);
		}		
		/// <summary>
		/// Add a OSRecord array to the OSRecordCollection
		/// </summary>
		/// <param name="value">OSRecord</param>
		public void AddRecords(OSRecord[] value)
		{
			// A null argument is ignored rather than throwing.
			if(value == null) return;
			foreach(OSRecord item in value)
				AddRecord(item);
		}
		/// <summary>
		/// Add a OSRecordCollection to this OSRecordCollection
		/// </summary>
		/// <param name="value">OSRecordCollection</param>
		public void AddRecords(OSRecordCollection value)
		{
			if(value == null) return;
			foreach(OSRecord item in value)
				AddRecord(item);
		}	
		public void InsertRecord(int i, OSRecord item)
		{
			List.Insert(i, item);
		}
		public void RemoveRecord(OSRecord item)
		{
			List.Remove(item);
		}
		public void CopyRecordsTo(OSRecord[] objects, int arrayIndex)
		{
			List.CopyTo(objects, arrayIndex);
		}
		public int IndexOfRecord(OSRecord item)
		{
			return this.List.IndexOf(item);
		}
		public bool ContainsRecord(OSRecord item)
		{
			return List.Contains(item);
		}
		#endregion
	}
}
