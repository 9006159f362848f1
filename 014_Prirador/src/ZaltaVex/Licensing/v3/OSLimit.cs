/*
 * Restricts a license to certain operating systems by checking the current machine's OS record
 * against a restricted list and an allowed list. Validate and Evaluate both call IsOSAllowed first
 * and defer to the base limit only when the OS passes. ReadContent clears both lists and refills
 * them from "Allowed" and "Restricted" child elements, and WriteContent writes only the non-empty
 * lists. Changes to either collection are forwarded as property-change notifications under that
 * list's name.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Text;
	using System.Xml;

	[Serializable()]
	internal class OSLimit : Limit
	{
		private OSRecordCollection _AllowedOSList;
		private OSRecordCollection _RestrictedOSList;

		public OSLimit()
		{
			_AllowedOSList = new OSRecordCollection();
			// Edits made through the getter-only list properties still raise a notification,
			// because each list's Changed event is relayed through PropertyChanged with the list's
			// property name.
			_AllowedOSList.Changed += delegate(object sender, CollectionChangeArgs e) { this.PropertyChanged(sender, "AllowedOSList", e); };
			_RestrictedOSList = new OSRecordCollection();
			_RestrictedOSList.Changed += delegate(object sender, CollectionChangeArgs e) { this.PropertyChanged(sender, "RestrictedOSList", e); };
		}

		public override string Description
		{
			get
			{
				return MessageResources.GetString("M_OSLimitDescription", new object[0]);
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
				return _AllowedOSList;
			}
		}

		public OSRecordCollection RestrictedOSList
		{
			get
			{
				return _RestrictedOSList;
			}
		}

		public override ValidationResult Validate(ValidationObserver context)
		{
			if (this.IsOSAllowed(context))
                return base.Validate(context);
			else
                return context.FromError("E_OSNotAllowed", this, new object[0]);
		}

		protected bool IsOSAllowed(ValidationObserver context)
		{
			OSRecord os = OSRecord.ThisMachine;

			// Restricted entries are checked first, so a machine matching both lists is rejected.
			foreach (OSRecord record in _RestrictedOSList)
			{
				if (os.Matches(record))
					return false;
			}

			// An empty allowed list lets through any OS that is not restricted. For example, with
			// one restricted record and no allowed records, every other OS is accepted.
			if (_AllowedOSList.Count == 0)
				return true;

			foreach (OSRecord record in _AllowedOSList)
			{
				if (os.Matches(record))
					return true;
			}

			return false;
		}

		public override LimitState Evaluate(ValidationObserver context)
		{
			if (!this.IsOSAllowed(context))
				return LimitState.MachineRestriction;

			return base.Evaluate(context);
		}

		protected override bool ReadContent(XmlReader reader)
		{
		    // Clearing before reading makes a reload replace the lists rather than append to them.
		    _RestrictedOSList.Clear();
		    _AllowedOSList.Clear();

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
					switch (reader.Name)
					{
						case "Allowed":
							if (!ReadOSList(_AllowedOSList, reader))
								return false;
							break;

						case "Restricted":
							if (!ReadOSList(_RestrictedOSList, reader))
								return false;
							break;
						// A nested "Limit" element carries the base limit's own data.
						case "Limit":
							if (!this.ReadXmlBase(reader))
								return false;
							break;

						default:
							reader.Skip();
							break;
					}
				}
				else
				{
					// An end tag closes this element's content, so it is consumed and the loop
					// stops.
					reader.Read();
					break;
				}
			}

			return true;
		}

		private static bool ReadOSList(OSRecordCollection list, XmlReader reader)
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
						OSRecord record = new OSRecord();

						// A failed record read makes ReadOSList return false, and ReadContent then
						// fails too. Records added before the failure stay in the list.
						if (!record.ReadXmlLimit(reader))
							return false;

						list.Add(record);
					}
					else
					{
						reader.Skip();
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

		protected override bool WriteContent(XmlWriter writer, ExportContext xmlSettings)
		{
			// An empty list writes no element, which reads back the same way because ReadContent
			// clears both lists first.
			if (_AllowedOSList.Count > 0)
			{
				writer.WriteStartElement("Allowed");

				foreach (OSRecord record in _AllowedOSList)
				{
					if (!record.WriteXml(writer))
						return false;
				}

				writer.WriteEndElement();
			}

			if (_RestrictedOSList.Count > 0)
			{
				writer.WriteStartElement("Restricted");

				foreach (OSRecord record in _RestrictedOSList)
				{
					if (!record.WriteXml(writer))
						return false;
				}

				writer.WriteEndElement();
			}

			return true;
		}

		protected internal override void Refresh()
		{
			base.Refresh();

			_AllowedOSList.Refresh();
			_RestrictedOSList.Refresh();
		}
	}
}
