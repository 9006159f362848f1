using System;
using System.Xml;
using System.Collections;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	public class OrLimit : Limit
	{
		/// <summary>
		/// Defaults to true, and is written to XML only when false.
		/// </summary>
		private bool _checkLastValidFirst = true;

        public OrLimit() : base()
		{}
        
		public override string Description
		{
			get
			{
				return SR.GetString("M_OrLimitDescription");
			}
		}

		public override string Name
		{
			get
			{
				return "Or";
			}
		}

		public bool CheckLastValidFirst
		{
			get
			{
				return _checkLastValidFirst;
			}
			set
			{
				AssertNotReadOnly();

                if (_checkLastValidFirst != value)
                {
                    _checkLastValidFirst = value;
                    OnChanged("CheckLastValidFirst");
                }
			}
		}

		public override ValidationResult Granted (SecureLicenseContext context)
		{
			return CheckLimits (context, true);
		}

		private ValidationResult CheckLimits (SecureLicenseContext context, bool granted)
		{
			// Try the last one that validated successfully first, to allow the user to remain using a given license
			string metaValue = this.UniqueId + ".Last";
			// The MetaValues entry "<UniqueId>.Last" holds the id of the last child that passed.
			// That child is tried first.
			string lastLimitId = License.MetaValues[metaValue];
			if (lastLimitId != null)
			{
				Limit lastLimit = this.Limits[lastLimitId];
				if (lastLimit != null)
				{
					// try this limit first, as if it's valid, we don't need to prompt the user
					ValidationResult lastResult = granted ? lastLimit.Granted (context) : lastLimit.Validate (context);
					// Any result other than Invalid, such as Retry, ends the search. An invalid
					// last child is checked again in the loops below.
					if (lastResult != ValidationResult.Invalid)
						return lastResult;
				}
			}

			// We must track these three limits seperately to ensure that we perform the actual validation
			// in the correct order, first asking the user if necessary, then nagging, and finally validate
			// the limits that don't nag the user.  They can be resolved silently
			ArrayList limitsNeedingUser = new ArrayList();
			ArrayList limitsTemporaryInvalid = new ArrayList();

			Limit limit;

			// Note that we do the first partition inline, as results that don't need the user can possibly short-circuit out
			foreach (object o in this.Limits)
			{
				limit = (Limit)o;
				// Some limits don't store their license, so fix that before allowing them to use the context
				if (limit.License == null)
					limit.License = this.License;

				// Children sort by Peek. Valid-looking ones are checked at once, NeedsUser ones
				// second, and Unknown or Invalid ones last.
				switch (limit.Peek (context))
				{
					case PeekResult.Unknown:
					case PeekResult.Invalid:
						limitsTemporaryInvalid.Add (limit);
						break;
					case PeekResult.NeedsUser:
						limitsNeedingUser.Add (limit);
						break;
					default:
						ValidationResult result = granted ? limit.Granted(context) : limit.Validate (context);
						if (result != ValidationResult.Invalid)
						{
							// The stored id is updated only when a different child passed.
							if (limit.LimitId != lastLimitId)
								License.MetaValues[metaValue] = limit.LimitId;
							return result;
						}
						break;
				}
			}

			// Given that we didn't ask the user first (as we did with the peek loop) or nag the user last (as we are about to),
			// these limits may prompt the user, so give them that chance.  This is important to test clock deltas for a user before
			// nagging them, for example.
			foreach (object o in limitsNeedingUser)
			{
				limit = (Limit)o;
				ValidationResult result = granted ? limit.Granted(context) : limit.Validate (context);
				if (result != ValidationResult.Invalid)
				{
					if (limit.LimitId != lastLimitId)
						License.MetaValues[metaValue] = limit.LimitId;
					return result;
				}
			}

			// Most cases, only one of these is populated, but it doesn't matter to us as we don't want to double-nag people (if they've seen a limit dialog
			// once, who care if they have already seen it twice - they'll timeout and we'll just try the remaining two).
			// Nag at the end...
			foreach (object o in limitsTemporaryInvalid)
			{
				limit = (Limit)o;
				ValidationResult result = granted ? limit.Granted(context) : limit.Validate (context);
				if (result != ValidationResult.Invalid)
				{
					if (limit.LimitId != lastLimitId)
						License.MetaValues[metaValue] = limit.LimitId;
					return result;
				}
			}

			// Reached only when every child returned Invalid.
			return context.ReportError ("E_NoValidChildLimits", this);
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			return CheckLimits (context, false);
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			if (!HasChildLimits)
				return PeekResult.Valid;

			// Unlike LimitCollection.Peek, this takes the best result across children and stops at
			// the first Valid. With no children it is Valid.
			PeekResult result = PeekResult.Unknown;
			PeekResult tempResult;
			foreach (Limit limit in Limits)
			{
				tempResult = limit.Peek (context);
				if (tempResult > result)
					result = tempResult;

				// Bail out early if one of the child limits validates
				if (tempResult == PeekResult.Valid)
					return tempResult;
			}

			return result;
		}
        
		protected override bool ReadFromXml (XmlReader reader)
		{
			// Any value other than exactly "false" leaves the option on.
			_checkLastValidFirst = reader.GetAttribute("checkLastValidFirst") != "false";
			return ReadChildLimits(reader);
		}

		protected override bool WriteToXml (XmlWriter writer, LicenseSaveType signing)
		{
			if (!_checkLastValidFirst)
				writer.WriteAttributeString("checkLastValidFirst", "false");
			return true;
		}
	}
}
