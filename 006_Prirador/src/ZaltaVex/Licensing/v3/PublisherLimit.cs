/*
 * Checks that an assembly found on the frames of context.ah_ carries the configured public key
 * token and, when strong-name verification is forced, passes bj.bwd on its file location. The
 * outcome is stored in context.dhr under a key, so repeated checks in the same context skip the
 * stack walk. Validate and Peek always run the check, while Granted repeats it only when CheckOnce
 * is false. The token, publisher name and both flags round-trip as XML attributes, with the token
 * required on both write and read.
 */
using System;
using System.Reflection;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using System.Collections;
using System.Globalization;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class PublisherLimit : Limit
	{
		private string _publisherName;
		private string _publicKeyToken;
		/// <summary>
		/// Both flags default to true; the XML is written and read so that only a false value
		/// appears as an attribute.
		/// </summary>
		private bool _forceStrongNameVerification = true;
		private bool _checkOnce = true;

		public override string Description
		{
			get
			{
				return ck.cdb("M_PublisherLimitDescription", new object[0]);
			}
		}
		
		public override string Name
		{
			get
			{
				return "Publisher";
			}
		}
		
		public string PublisherName
		{
			get
			{
				return _publisherName;
			}
			set
			{
				bau();
				if (_publisherName != value)
				{
					_publisherName = value;
					baa("PublisherName");				                    
				}
			}
		}
		
		public string PublicKeyToken
		{
			get
			{
				return _publicKeyToken;
			}
			set
			{
				bau();
				if (_publicKeyToken != value)
				{
					_publicKeyToken = value;
					baa("PublicKeyToken");				                    
				}
			}
		}
		
		public bool ForceStrongNameVerification
		{
			get
			{
				return _forceStrongNameVerification;
			}
			set
			{
				bau();
				if (_forceStrongNameVerification != value)
				{
					_forceStrongNameVerification = value;
					baa("ForceStrongNameVerification");				                    
				}
			}
		}
		
		public bool CheckOnce
		{
			get
			{
				return _checkOnce;
			}
			set
			{
				bau();
				if (_checkOnce != value)
				{
					_checkOnce = value;
					baa("CheckOnce");				                    
				}
			}
		}
		
		protected bool IsPublisherValid(Ⅰ context)
		{
			// The key is base.doa followed by the token, so limits with different tokens keep
			// separate cached answers.
			string cache_key = base.doa + _publicKeyToken;
			object checked_application = context.dhr[cache_key];
			// A stored 1 means the publisher matched; any other stored int means it did not.
			if (checked_application != null)
				return (int)checked_application == 1;

			StackTrace st = context.ah_;
			ArrayList checkedAssemblies = new ArrayList(st.FrameCount);

			for (int i = 0; i < st.FrameCount; i++)
			{
				StackFrame sf = st.GetFrame(i);
				MethodBase mb = sf.GetMethod();
				// Frames without a method or declaring type, frames from the assembly holding
				// SecureLicense or the core library, and assemblies already examined are skipped,
				// so each assembly is inspected once.
				if (mb == null || mb.DeclaringType == null || mb.DeclaringType.Assembly == null ||
					mb.DeclaringType.Assembly == typeof(SecureLicense).Assembly ||
					mb.DeclaringType.Assembly == typeof(object).Assembly ||
					checkedAssemblies.Contains(mb.DeclaringType.Assembly.FullName))
					continue;
				
				checkedAssemblies.Add(mb.DeclaringType.Assembly.FullName);
				Assembly asm = mb.DeclaringType.Assembly;
				string full_name = asm.FullName;
				string publicKeyToken = null;

				int start = full_name.IndexOf("PublicKeyToken=");
				int end = 0;
				if (start > -1)
				{
					start += 15; // length of PublicKeyToken=
					// The token runs to the next comma, or to the end of the full name when it is
					// the last part.
					end = full_name.IndexOf(',', start);
					if (end > -1)
						publicKeyToken = full_name.Substring(start, end - start);
					else
						publicKeyToken = full_name.Substring(start);

					// The comparison is case-sensitive, so a configured token in upper case will
					// not match a lower-case one in the name.
					if (string.Compare(_publicKeyToken, publicKeyToken, false, CultureInfo.InvariantCulture) == 0)
					{
						if (!_forceStrongNameVerification || asm.Location == null ||
							bj.bwd(asm.Location))
						{
							context.dhr[cache_key] = 1;
							return true;
						}
					}
				}
			}

			// A failed search is cached too, so later calls with the same key return false without
			// walking the stack again.
			context.dhr[cache_key] = 0;
			return false;
		}
		
		public override ValidationResult Validate(Ⅰ context)
		{
			if (!IsPublisherValid(context))
				return context.Ⅲ("E_InvalidPublisher", this, new object[] { _publisherName ?? ck.cdb("E_PublisherWithToken", new object[] { _publicKeyToken }) });

			return base.Validate(context);
		}
		
		public override ValidationResult Granted(Ⅰ context)
		{
			// With CheckOnce left true, the publisher is not checked again here.
			if (!_checkOnce && !IsPublisherValid(context))
				return context.Ⅲ("E_InvalidPublisher", this, new object[] { _publisherName ?? ck.cdb("E_PublisherWithToken", new object[] { _publicKeyToken }) });

			return base.Granted(context);
		}
		
		public override ⅿ Peek(Ⅰ context)
		{
			if (!IsPublisherValid(context))
				return ⅿ.Fail;
				
			return base.Peek(context);
		}
		
		protected override bool WriteToXml(XmlWriter writer, z signing)
		{
			if (_publicKeyToken == null)
				return false;

			writer.WriteAttributeString("token", _publicKeyToken);
			if (_publisherName != null)
				writer.WriteAttributeString("publisher", _publisherName);
			if (!_checkOnce)
				writer.WriteAttributeString("checkOnce", "false");
			if (!_forceStrongNameVerification)
				writer.WriteAttributeString("forceVerification", "false");
				
			return true;
		}
		
		protected override bool ReadFromXml(XmlReader reader)
		{
			_publicKeyToken = reader.GetAttribute("token");
			if (_publicKeyToken == null)
				return false;

			_publisherName = reader.GetAttribute("publisher");
			// Any value other than "false", including a missing attribute, turns these flags on.
			_forceStrongNameVerification = reader.GetAttribute("forceVerification") != "false";

			_checkOnce = reader.GetAttribute("checkOnce") != "false";
			return bas(reader);
		}
	}
}
