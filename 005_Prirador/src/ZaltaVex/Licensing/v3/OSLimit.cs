/*
 * A license limit that passes only when the current operating system matches no restricted record
 * and, if any allowed records exist, at least one allowed record. Both record collections report
 * their changes to the base through OnCollectionChanged, each under its own list name. Validate
 * and Peek run the same IsAllowed check before deferring to the base. ReadFromXml and WriteToXml
 * map the lists to Allowed and Restricted elements holding OSRecord children, and MakeReadOnly
 * freezes both lists along with the base.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Xml;
	[Serializable]
	internal class OSLimit : Limit
	{
		/// <summary>
		/// When non-empty, the current OS must match one of these records; when empty, any OS that
		/// is not restricted passes.
		/// </summary>
		private OSRecordCollection _allowedOSList;

		/// <summary>
		/// Checked before the allowed list, so a match here fails the limit even if the OS also
		/// matches an allowed record.
		/// </summary>
		private OSRecordCollection _restrictedOSList;

		public OSLimit()
		{
			this._allowedOSList = new OSRecordCollection();
			this._allowedOSList.Changed += new NodeChangedHandler(this.OnAllowedOSListChanged);
			this._restrictedOSList = new OSRecordCollection();
			this._restrictedOSList.Changed += new NodeChangedHandler(this.OnRestrictedOSListChanged);
		}

		private void OnRestrictedOSListChanged(object sender, NodeEventArgs e)
		{
			this.OnCollectionChanged(sender, "RestrictedOSList", e);
		}

		private void OnAllowedOSListChanged(object sender, NodeEventArgs e)
		{
			this.OnCollectionChanged(sender, "AllowedOSList", e);
		}

		public override string Description
		{
			get
			{
				return LicenseMessages.GetString("M_OSLimitDescription", new object[0]);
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
				return this._allowedOSList;
			}
		}

		public OSRecordCollection RestrictedOSList
		{
			get
			{
				return this._restrictedOSList;
			}
		}

		public override ValidationResult Validate(LicenseValidator context)
		{
			if (this.IsAllowed(context))
			{
				return base.Validate(context);
			}
			return context.ReportFailure("E_OSNotAllowed", this, new object[0]);
		}

		/// <summary>
		/// Example: if the current OS matches one restricted and one allowed record, the first loop
		/// returns false before the allowed list is examined.
		/// </summary>
		protected bool IsAllowed(LicenseValidator context)
		{
			OSRecord current = OSRecord.Current;
			foreach (OSRecord restricted in (System.Collections.IEnumerable)this._restrictedOSList)
			{
				if (current.Matches(restricted))
				{
					return false;
				}
			}
			if (this._allowedOSList.Count == 0)
			{
				return true;
			}
			foreach (OSRecord allowed in (System.Collections.IEnumerable)this._allowedOSList)
			{
				if (current.Matches(allowed))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The base flags are consulted only for a permitted OS; otherwise Invalid is returned
		/// directly.
		/// </summary>
		public override LicenseFlags Peek(LicenseValidator context)
		{
			if (!this.IsAllowed(context))
			{
				return LicenseFlags.Invalid;
			}
			return base.Peek(context);
		}

		/// <summary>
		/// Clearing first makes a read replace earlier content rather than append to it. The loop
		/// handles child elements until the parent's end tag, which it reads past; unknown elements
		/// are skipped and Limit children go to ReadChildLimit. A failed child read returns false
		/// at once, leaving whatever was already added.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			this._restrictedOSList.Clear();
			this._allowedOSList.Clear();
			// An empty element is consumed and leaves both lists empty.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();
			while (!reader.EOF)
			{
				// Reaching the parent's end tag: consume it and stop.
				if (!reader.IsStartElement())
				{
					reader.Read();
					break;
				}
				string name;
				if ((name = reader.Name) != null)
				{
					if (!(name == "Allowed"))
					{
						if (!(name == "Restricted"))
						{
							if (name == "Limit")
							{
								if (this.ReadChildLimit(reader))
								{
									continue;
								}
								return false;
							}
						}
						else
						{
							if (OSLimit.ReadOSRecords(this._restrictedOSList, reader))
							{
								continue;
							}
							return false;
						}
					}
					else
					{
						if (OSLimit.ReadOSRecords(this._allowedOSList, reader))
						{
							continue;
						}
						return false;
					}
				}
				reader.Skip();
			}
			return true;
		}

		/// <summary>
		/// Adds each OSRecord child to records, skips any other element, and consumes the closing
		/// tag of Allowed or Restricted.
		/// </summary>
		private static bool ReadOSRecords(OSRecordCollection records, XmlReader reader)
		{
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();
			while (!reader.EOF)
			{
				if (!reader.IsStartElement())
				{
					reader.Read();
					break;
				}
				if (reader.Name == "OSRecord")
				{
					OSRecord record = new OSRecord();
					if (!record.ReadFromXml(reader))
					{
						return false;
					}
					records.Add(record);
				}
				else
				{
					reader.Skip();
				}
			}
			return true;
		}

		/// <summary>
		/// An empty list writes no element at all, which ReadFromXml reads back as an empty list.
		/// Writing stops and returns false at the first record that fails.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, SigningContext signing)
		{
			if (this._allowedOSList.Count > 0)
			{
				writer.WriteStartElement("Allowed");
				foreach (OSRecord allowed in (System.Collections.IEnumerable)this._allowedOSList)
				{
					if (!allowed.WriteToXml(writer))
					{
						return false;
					}
				}
				writer.WriteEndElement();
			}
			if (this._restrictedOSList.Count > 0)
			{
				writer.WriteStartElement("Restricted");
				foreach (OSRecord restricted in (System.Collections.IEnumerable)this._restrictedOSList)
				{
					if (!restricted.WriteToXml(writer))
					{
						return false;
					}
				}
				writer.WriteEndElement();
			}
			return true;
		}

		/// <summary>
		/// The base is frozen first, then both lists.
		/// </summary>
		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();
			this._allowedOSList.MakeReadOnly();
			this._restrictedOSList.MakeReadOnly();
		}
	}
}
