/*
 * Defines two limits that sit in a license's limit tree. OrLimit passes when any of its child
 * limits passes: it first tries the child that passed last time and then tries children grouped by
 * their peeked status. OSLimit checks the running OS against a restricted list and an allowed
 * list. Both store their settings in XML, and OSLimit reports list edits as changes to its own
 * properties.
 */
using System;
using System.Runtime;
using System.Collections;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZaltaVex.Licensing.v3
{
	#region OrLimit
	[Serializable()]
	internal class OrLimit : Limit
	{
		/// <summary>
		/// Written to XML as checkLastValidFirst="false" only when cleared.
		/// </summary>
		private bool _checkLastValidFirst = true;
		
		public OrLimit()
		{
		}

		public override string Description
		{
			get{return FormatMessage("M_OrLimitDescription");}
		}

		public override string Name
		{
			get{return "Or";}
		}
		
		public bool CheckLastValidFirst
		{
			get{return _checkLastValidFirst;}
			set
			{
				this.CheckReadOnly();
				if (_checkLastValidFirst != value)
				{
					_checkLastValidFirst = value;
					RaiseChanged("CheckLastValidFirst");
				}
			}
		}
		public override ValidationResult Granted(ValidationContext context)
		{
			return doValidate (context, true);
		}

		/// <summary>
		/// After retrying the child that last passed, children are tried in three groups in list
		/// order. Children that peek as anything other than Denied, OutOfConsumables or TimeLimited
		/// go first, then TimeLimited children, then Denied and OutOfConsumables children. The
		/// first result other than Invalid wins, and the winner's PropertyName is saved in
		/// License.Properties under &lt;PropertyName&gt;.Last. For example, with A Denied and B
		/// TimeLimited, B is tried before A.
		/// </summary>
		private ValidationResult doValidate(ValidationContext context, bool granted)
		{
			// first check the last used limit since it probably is still the one that matches
			string lastValueName = this.PropertyName + ".Last";
			string lastValue = License.Properties[lastValueName];

			if (lastValue != null)
			{
				// The saved name is looked up through Limits. Any result other than Invalid,
				// including Retry, is returned without trying the other children.
				Limit lastLimit = Limits.FindLimit(lastValue);
				if (lastLimit != null)
				{
					ValidationResult vr = granted ? lastLimit.Granted(context) : lastLimit.Validate(context);
					if (vr != ValidationResult.Invalid)
						return vr;
				}
			}

			ArrayList v = new ArrayList();
			ArrayList other = new ArrayList();
			
			foreach(Limit limit in Limits)
			{
				// A child with no license is given this limit's license before it is peeked.
				if (limit.License == null)
					limit.License = License;

				LimitStatus r = limit.Peek(context);
				switch(r)
				{
					case LimitStatus.Denied:
					case LimitStatus.OutOfConsumables:
						other.Add(limit);
						break;
					case LimitStatus.TimeLimited:
						v.Add(limit);
						break;
					default:
						ValidationResult vr = granted ? limit.Granted(context) : limit.Validate(context);
						if (vr != ValidationResult.Invalid)
						{
							if (limit.PropertyName != lastValue)
								License.Properties[lastValueName] = limit.PropertyName;
							return vr;
						}
						break;
				}
			}

			// second, perform the test on the TimeLimited limits
			foreach(Limit limit in v)
			{
				ValidationResult vr = granted ? limit.Granted(context) : limit.Validate(context);
				if (vr != ValidationResult.Invalid)
				{
					if (limit.PropertyName != lastValue)
						License.Properties[lastValueName] = limit.PropertyName;
					return vr;
				}
			}

			// third, perform the test on the Denied and OutOfConsumables limits
			foreach(Limit limit in other)
			{
				ValidationResult vr = granted ? limit.Granted(context) : limit.Validate(context);
				if (vr != ValidationResult.Invalid)
				{
					if (limit.PropertyName != lastValue)
						License.Properties[lastValueName] = limit.PropertyName;
					return vr;
				}
			}
			
			// No child passed, so E_NoValidChildLimits is reported.
			return context.AddResult("E_NoValidChildLimits", this);
		}

		public override ValidationResult Validate(ValidationContext context)
		{
			return doValidate (context, false);
		}

		public override LimitStatus Peek(ValidationContext context)
		{
			// Returns the highest status among the children and stops at the first Granted; a
			// limit with no children counts as Granted.
			if (!this.HasLimits)
				return LimitStatus.Granted;
			
			LimitStatus ls = LimitStatus.Denied;
			foreach(Limit l in Limits)
			{
				LimitStatus r = l.Peek(context);
				if (r > ls)
					ls = r;

				if (r == LimitStatus.Granted)
					return r;
			}

			return ls;
		}
		
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Any value other than "false", including a missing attribute, turns the setting on.
			_checkLastValidFirst = reader.GetAttribute("checkLastValidFirst") != "false";

			return this.ReadLimitsFromXml(reader);
		}

		protected override bool WriteToXml (XmlWriter writer, zSigning signing)
		{
			if (!this.CheckLastValidFirst)
				writer.WriteAttributeString("checkLastValidFirst", "false");

			return true;
		}
	}
	#endregion


	#region OSLimit
	[Serializable()]
	internal class OSLimit : Limit
	{
		private OSRecordCollection _allowedOSList;
		private OSRecordCollection _restrictedOSList;
		
		public OSLimit()
		{
			_allowedOSList = new OSRecordCollection();
			_allowedOSList.Changed += new DelegateCollectionChangeHandler(_allowedOSList_Changed);
			_restrictedOSList = new OSRecordCollection();
			_restrictedOSList.Changed += new DelegateCollectionChangeHandler(_restrictedOSList_Changed);

		}

		private void _restrictedOSList_Changed(object sender, CollectionChangeArgs e)
		{
			this.OnChanged (sender, "RestrictedOSList", e);
		}

		private void _allowedOSList_Changed(object sender, CollectionChangeArgs e)
		{
			this.OnChanged (sender, "AllowedOSList", e);
		}

		public override string Description
		{
			get{return FormatMessage("M_OSLimitDescription");}
		}

		public override string Name
		{
			get{return "OS";}
		}

		public OSRecordCollection AllowedOSList
		{
			get{return _allowedOSList;}
		}

		public OSRecordCollection RestrictedOSList
		{
			get{return _restrictedOSList;}
		}

		public override ValidationResult Validate(ValidationContext context)
		{
			if (this.IsOSAllowed(context))
				return base.Validate (context);
			else
				return context.AddResult("E_OSNotAllowed", this);
		}

		/// <summary>
		/// Restricted entries come first, and any overlap with the current OS denies. After that,
		/// an empty allowed list lets every remaining OS through; otherwise the OS must overlap one
		/// allowed entry.
		/// </summary>
		protected bool IsOSAllowed(ValidationContext context)
		{
			OSRecord curOS = OSRecord.Current;
			
			foreach (OSRecord os in _restrictedOSList)
				if (curOS.OverlapsWith(os))
					return false;

			if (_allowedOSList.Count == 0)
				return true;

			foreach (OSRecord os in _allowedOSList)
				if (curOS.OverlapsWith(os))
					return true;

			return false;
		}

		public override LimitStatus Peek(ValidationContext context)
		{
			// A disallowed OS peeks as OutOfConsumables, which OrLimit tries last.
			if (!this.IsOSAllowed(context))
				return LimitStatus.OutOfConsumables;

			return base.Peek (context);
		}
		
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Both lists are cleared so the XML replaces them. Allowed and Restricted children are
			// read by ReadOSElements, and Limit children become nested limits.
			this._restrictedOSList.Clear();
			this._allowedOSList.Clear();

			if (reader.IsEmptyElement)
			{
				reader.Read ();
				return true;
			}
			reader.Read ();

			while (!reader.EOF)
			{
				if (reader.IsStartElement ())
				{
					switch (reader.Name)
					{
						case "Allowed":
							if (!ReadOSElements(this._allowedOSList, reader))
								return false;
							continue;
						case "Restricted":
							if (!ReadOSElements(this._restrictedOSList, reader))
								return false;
							continue;
						case "Limit":
							if (ReadLimitFromXml(reader))
								continue;
							else
								return false;
					}
					reader.Skip ();
				}
				else
				{
					reader.Read ();
					break;
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Reads the OSRecord children of one list element up to its end tag and skips other
		/// elements; a record that fails to read makes the whole read fail.
		/// </summary>
		private static bool ReadOSElements(OSRecordCollection records, XmlReader reader)
		{
			if (reader.IsEmptyElement)
			{
				reader.Read ();
				return true;
			}
			reader.Read ();

			while (!reader.EOF)
			{
				if (reader.IsStartElement ())
				{
					if (reader.Name == "OSRecord")
					{
						OSRecord r = new OSRecord();
						if (!r.ReadFromXml(reader))
							return false;
						records.Add(r);
					}
					else
						reader.Skip();
				}
				else
				{
					reader.Read ();
					break;
				}
			}
			
			return true;
		}
		
		protected override bool WriteToXml (XmlWriter writer, zSigning signing)
		{

			// Empty lists are not written, and ReadFromXml reads them back as empty after
			// clearing.
			if (_allowedOSList.Count > 0)
			{
				writer.WriteStartElement("Allowed");
				foreach(OSRecord r in _allowedOSList)
				{
					if (!r.WriteToXml(writer))
						return false;
				}
				writer.WriteEndElement();
			}

			if (this._restrictedOSList.Count > 0)
			{
				writer.WriteStartElement("Restricted");
				foreach(OSRecord r in _restrictedOSList)
				{
					if (!r.WriteToXml(writer))
						return false;
				}
				writer.WriteEndElement();
			}
			
			return true;
		}
		
		protected internal override void MakeReadOnly()
		{
			// Both OS lists become read-only together with the limit.
			base.MakeReadOnly ();
			_allowedOSList.MakeReadOnly ();
			_restrictedOSList.MakeReadOnly ();
		}
	}
	#endregion
}
