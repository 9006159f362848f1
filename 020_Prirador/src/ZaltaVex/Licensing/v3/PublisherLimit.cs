using System;
using System.Collections;
using System.Xml;
using System.Diagnostics;
using System.Reflection;
using System.Security.Policy;
using System.Globalization;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>Represents a limit that verifies the signature of the assembly containing the code which is doing the validation.</summary>
	[Serializable]
	class PublisherLimit : Limit
	{
		private string fPublisherName;
		private string FPublicKeyToken;
		private bool fForceVerification = true, fCheckOnce = true;
		/// <summary>Gets a string describing this limit, suitable for display to an end user.</summary>
		/// <returns>The value of the description.</returns>
		public override string Description
		{
			get
			{
				return LicenseMessages.LocalString("M_PublisherLimitDescription", new object[0]);
			}
		}

		/// <summary>Gets the name of the limit.</summary>
		/// <returns>The name of the limit, suitable for storing as XML.</returns>
		public override string Name
		{
			get { return "Publisher"; }
		}

		/// <summary>Gets or sets the expected publisher.</summary>
		/// <returns>The name of the publisher, as embedded in the assembly manifest.</returns>
		public string PublisherName
		{
			get { return fPublisherName; }
			set
			{
				OnWillModify();
				if (fPublisherName != value)
				{
					fPublisherName = value;
					OnChanged("PublisherName");
				}
			}
		}

		/// <summary>Gets or sets the public key token expected to be embedded in the assembly.</summary>
		/// <returns>The publisher's key token.</returns>
		public string PublicKeyToken
		{
			get { return FPublicKeyToken; }
			set
			{
				OnWillModify();
				if (FPublicKeyToken != value)
				{
					FPublicKeyToken = value;
					OnChanged("PublicKeyToken");
				}
			}
		}

		/// <summary>Gets or sets whether to verify the assembly using the strong name embedded in the assembly manifest.</summary>
		/// <returns>true to verify the assembly; false not to.</returns>
		public bool ForceStrongNameVerification
		{
			get { return fForceVerification; }
			set
			{
				OnWillModify();
				if (fForceVerification != value)
				{
					fForceVerification = value;
					OnChanged("ForceStrongNameVerification");
				}
			}
		}

		/// <summary>Gets or sets whether to check the token only once per process.</summary>
		/// <returns>true to perform the check only once; false to perform the check with each invocation.</returns>
		public bool CheckOnce
		{
			get { return fCheckOnce; }
			set
			{
				OnWillModify();
				if (fCheckOnce != value)
				{
					fCheckOnce = value;
					OnChanged("CheckOnce");
				}
			}
		}

		/// <summary>Implements the actual check to determine whether this limit is valid.</summary>
		/// <param name="context"><see cref="LicenseValidationContext" /> which holds information about the <see cref="SecureLicense" /> currently being checked.</param>
		/// <returns>True if the check succeeds; false if it fails.</returns>
		protected bool IsPublisherTrusted(LicenseValidationContext context)
		{
			// The cache key combines the limit id with the expected token, so each limit and token
			// pair is checked at most once per validation context; changing the token after a
			// check yields a fresh key.
			string id = LimitId + FPublicKeyToken;
			object cached = context.validated[id];
			if (cached != null)
			{
				// The cache stores 1 for trusted and 0 for untrusted, so a cached failure is also
				// returned without walking the stack again.
				return (int)cached == 1;
			}

			StackTrace stackTrace = context.stackTrace;
			ArrayList list2 = new ArrayList(stackTrace.FrameCount);
			for (int i = 0; i < stackTrace.FrameCount; i++)
			{
				MethodBase method = stackTrace.GetFrame(i).GetMethod();
				if (method == null)
					continue;

				Type declaringType = method.DeclaringType;
				// Frames from the licensing assembly and from the core library are skipped, as is
				// any assembly already examined, so only calling code outside these is matched
				// against the token.
				if (declaringType == null || declaringType.Assembly == null || declaringType.Assembly == typeof(SecureLicense).Assembly || declaringType.Assembly == typeof(object).Assembly || list2.Contains(declaringType.Assembly.FullName))
					continue;

				list2.Add(declaringType.Assembly.FullName);
				Assembly assembly = method.DeclaringType.Assembly;
				string strA = assembly.FullName;
				string strB = null;
				int startIndex = strA.IndexOf("PublicKeyToken=");
				if (startIndex > -1)
				{
					// 15 is the length of "PublicKeyToken=", so the substring starts at the first
					// token character.
					int num5 = startIndex + 15;
					int index = strA.IndexOf(',', num5);
					if (index > -1)
					{
						strB = strA.Substring(num5, index - num5);
					}
					else
					{
						// With no comma after the token it is the last part of the name, so the
						// rest of the string is taken.
						strB = strA.Substring(num5);
					}
					// The comparison is case-sensitive, so the expected token must use the same
					// letter case as the display name.
					if (string.Compare(FPublicKeyToken, strB, false, CultureInfo.InvariantCulture) == 0)
					{
						// A matching token is accepted without a signature check when verification
						// is off or the assembly has no location; otherwise the file must pass the
						// strong-name check.
						if (!fForceVerification || assembly.Location == null || Guard.IsStrongNamed(assembly.Location))
						{
							context.validated[id] = 1;
							return true;
						}
					}
				}
			}
			// Reached when no caller matched, which includes a stack that holds only skipped
			// frames.
			context.validated[id] = 0;
			return false;
		}

		/// <summary>Checks whether the current settings are valid for the current context.</summary>
		/// <param name="context"><see cref="LicenseValidationContext" /> which holds information about the <see cref="SecureLicense" /> currently being checked.</param>
		/// <returns>true if the settings are valid; false otherwise.</returns>
		public override ValidationResult Validate(LicenseValidationContext context)
		{
			// Verify the assembly
			if (!IsPublisherTrusted(context))
			{
				// Falls back to a message built from the token when no publisher name is set, so
				// the error always names something.
				string publisherName = fPublisherName;
				if (publisherName == null)
				{
					publisherName = LicenseMessages.LocalString("E_PublisherWithToken", new object[] { FPublicKeyToken });
				}
				return context.AddValidationError("E_InvalidPublisher", this, new object[] { publisherName });
			}

			// Default processing
			return base.Validate(context);
		}

		/// <summary>Checks whether the current settings are valid for the current context and whether the feature this limit represents has actually been unlocked.</summary>
		/// <param name="context"><see cref="LicenseValidationContext" /> which holds information about the <see cref="SecureLicense" /> currently being checked.</param>
		/// <returns>true if the settings are valid; false otherwise.</returns>
		public override ValidationResult Granted(LicenseValidationContext context)
		{
			// Verify (once?)
			if (!fCheckOnce)
			{
				// With CheckOnce set, the check is left to Validate and skipped here; otherwise
				// every grant repeats it, though the context cache can still answer it.
				if (!IsPublisherTrusted(context))
				{

					string publisherName = fPublisherName;
					if (publisherName == null)
					{
						publisherName = LicenseMessages.LocalString("E_PublisherWithToken", new object[] { FPublicKeyToken });
					}
					return context.AddValidationError("E_InvalidPublisher", this, new object[] { publisherName });
				}
			}

			// Default processing
			return base.Granted(context);
		}

		/// <summary>Performs a fast check to determine whether this limit allows access to the feature it represents.</summary>
		/// <param name="context"><see cref="LicenseValidationContext" /> which holds information about the <see cref="SecureLicense" /> currently being checked.</param>
		/// <returns><see cref="ExtensionState.Denied" /> if the publisher could not be verified; otherwise the result of the default processing.</returns>
		public override ExtensionState CheckAccess(LicenseValidationContext context)
		{
			// Verify the assembly
			if (!IsPublisherTrusted(context))
				return ExtensionState.Denied;

			// Default processing
			return base.CheckAccess(context);
		}

		/// <summary>Writes the derived class' settings to <see cref="XmlWriter" />.</summary>
		/// <param name="writer">The XmlWriter instance to use to write data.</param>
		/// <param name="flags">Flags indicating how to serialize.</param>
		/// <returns>True if there were attributes written or no attributes were necessary; false if data could not be serialized correctly.</returns>
		protected override bool WriteXmlAttributes(System.Xml.XmlWriter writer, LicenseSerializationContext flags)
		{
			// Check for nothing to do
			if (FPublicKeyToken == null)
				return false;

			// Write attributes
			writer.WriteAttributeString("token", FPublicKeyToken);
			if (fPublisherName != null)
				writer.WriteAttributeString("publisher", fPublisherName);
			// Only non-default values are written, and ReadXmlAttributes treats a missing
			// attribute as true, so the two round-trip.
			if (!fCheckOnce)
				writer.WriteAttributeString("checkOnce", "false");
			if (!fForceVerification)
				writer.WriteAttributeString("forceVerification", "false");

			return true;
		}

		/// <summary>Reads the derived class' settings from an <see cref="XmlReader" /> without reading the end element.</summary>
		/// <param name="reader">The XmlReader instance to use to read data.</param>
		/// <returns>True if there were attributes read correctly; false if required attributes were missing.</returns>
		protected override bool ReadXmlAttributes(System.Xml.XmlReader reader)
		{
			// Read attributes
			FPublicKeyToken = reader.GetAttribute("token");
			// A missing token makes the read fail before the other fields are touched, so they
			// keep their earlier values.
			if (FPublicKeyToken == null)
				return false;
			fPublisherName = reader.GetAttribute("publisher");
			fForceVerification = reader.GetAttribute("forceVerification") != "false";
			fCheckOnce = reader.GetAttribute("checkOnce") != "false";

			// Read limit itself
			return ReadXmlInternal(reader);
		}

	}
}
