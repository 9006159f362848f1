/*
 * A limit that is valid only when a license server confirms it. A confirmation can be cached for
 * one machine for a set number of hours. ValidateCore uses the cache when it still covers this
 * machine and the effective date, and otherwise calls ValidateAtServerCore. That method tries each
 * server in order and applies either the returned cache fields or the whole returned license.
 * TrySetCachePeriod fills the cache fields, and the XML methods store settings as attributes and
 * servers as Server child elements.
 */
using System;
using System.Threading;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class LicenseServerLimit : DelayedLimit, IServerLimit
	{
		private UriCollection servers;
		public UriCollection Servers { get { return servers; } }

		private int allowedFailures;
		public int AllowedFailures
		{
			get { return allowedFailures; }
			set
			{
				okEdit();
				if (allowedFailures != value)
				{
					allowedFailures = value;
					onChanged("AllowedFailures");
				}
			}
		}

		private bool isPeriodic;
		public bool IsPeriodic
		{
			get { return isPeriodic; }
			set
			{
				okEdit();
				if (isPeriodic != value)
				{
					isPeriodic = value;
					onChanged("IsPeriodic");
				}
			}
		}

		/// <summary>
		/// The length is in hours, as TrySetCachePeriod adds it with AddHours. The default of 24 is
		/// restored by ReadXml and omitted by WriteXml.
		/// </summary>
		private int cachePeriodLength = 24;
		public int CachePeriodLength
		{
			get { return cachePeriodLength; }
			set
			{
				okEdit();
				if (cachePeriodLength != value)
				{
					cachePeriodLength = value;
					onChanged("CachePeriodLength");
				}
			}
		}

		/// <summary>
		/// MinValue means no cached period, and it can never be later than the effective date.
		/// </summary>
		private DateTime cachePeriodExpires = DateTime.MinValue;
		public DateTime CachePeriodExpires
		{
			get { return cachePeriodExpires; }
			set
			{
				okEdit();
				if (cachePeriodExpires != value)
				{
					cachePeriodExpires = value;
					onChanged("CachePeriodExpires");
				}
			}
		}

		private string validatedMachine;
		public string ValidatedMachine
		{
			get { return validatedMachine; }
			set
			{
				okEdit();
				if (validatedMachine != value)
				{
					validatedMachine = value;
					onChanged("ValidatedMachine");
				}
			}
		}

		private int serverRetries;
		public int ServerRetries
		{
			get { return serverRetries; }
			set
			{
				okEdit();
				if (serverRetries != value)
				{
					serverRetries = value;
					onChanged("ServerRetries");
				}
			}
		}

		#region SpecialLimit Members

		public override string Description { get { return Messages.GetString("M_LicenseServerLimitDescription"); } }
		public override string Name { get { return "License Server"; } }
		internal protected override string GetTypeName() { return "LicenseServer"; }

		public LicenseServerLimit()
		{
			servers = new UriCollection();
			servers.Changed += this._cbChanged;
		}

		internal protected override void MakeReadOnly()
		{
			base.MakeReadOnly();
			// The server list becomes read-only together with the limit.
			servers.MakeReadOnly();
		}

		internal protected override ValidationResult ValidateCore(ProtectedLicenseContext context)
		{
			bool shouldValidate = true;
			bool periodValid = false;

			if (isPeriodic)
			{
				// The cache applies only when a machine is recorded, the expiry lies after the
				// context's EffectiveDate, and the recorded machine matches this machine's hashed
				// name. Success is also noted in the ValueBag.
				if (validatedMachine != null && cachePeriodExpires > context.EffectiveDate &&
					MachineIdentity.Compare(validatedMachine, MachineIdentity.HashedMachineName, false) == 0)
				{
					shouldValidate = false;
					periodValid = true;
					context.ValueBag[LimitId + "PeriodValid"] = true;
				}

				if (shouldValidate)
				{
					// This is reached only when the cache did not apply, so errors are always
					// shown here. Retry is passed through and a Valid reply validates the limit.
					ValidationResult serverResult = ValidateAtServer(context, !periodValid);
					if (serverResult == ValidationResult.Retry)
						return serverResult;
					periodValid |= serverResult == ValidationResult.Valid;
				}

				if (!periodValid)
					return ValidationResult.Invalid;
				return ValidationResult.Valid;
			}
			else
				return ValidateAtServer(context, true);
		}

		public override ValidationResult Granted(ProtectedLicenseContext context)
		{
			return base.Granted(context);
		}

		public ValidationResult ValidateAtServer(ProtectedLicenseContext context, bool showError)
		{
			return ValidateAtServerCore(context, showError, null);
		}

		private ValidationResult ValidateAtServerCore(ProtectedLicenseContext context, bool showError, object[] args)
		{
			ValidationRecord errorRecord = new ValidationRecord("E_CannotValidateAtServer", this, null, ErrorSeverity.Normal);
			// With no servers, Invalid is returned at once and errorRecord is not added to the
			// context.
			if (Servers.Count == 0)
			{
				errorRecord.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				return ValidationResult.Invalid;
			}
			try
			{
				foreach (string i in Servers)
				{
					ServerResult result = context.CallServer("VALIDATE", i, this, null, null, false);
					if (result.Success)
					{
						if (result.Retry)
						{
							return ValidationResult.Retry;
						}

						// A successful reply without a license copy counts as valid and changes no
						// state.
						if (result.CopyLicense == null)
							return ValidationResult.Valid;

						// When the copy holds this limit, its cache expiry, validated machine and
						// the copy's signature are taken under the license lock. Otherwise the
						// whole returned license is applied.
						var limit = result.CopyLicense.Limits.FindLimitById(this.LimitId) as LicenseServerLimit;
						if (limit != null)
						{
							lock (LicenseLock.SyncRoot)
							{
								cachePeriodExpires = limit.cachePeriodExpires;
								validatedMachine = limit.validatedMachine;
								License.Signature = result.CopyLicense.Signature;
							}
							return ValidationResult.Valid;
						}
						else
							return context.ApplyServerLicense(result.CopyLicense.LicenseFile, result.CopyLicense.LicenseId);
					}
					else if (showError)
					{
						SecureLicenseException sException = result.Exception as SecureLicenseException;
						// The generic id is used when there is no exception, when it is not a
						// SecureLicenseException, or under NoVerbose. When showError is false,
						// failures leave no record.
						if (result.Exception == null || sException == null || context.Options.NoVerbose)
							errorRecord.SubRecords.Add("E_UnexpectedErrorFromServer", this, result.Exception, ErrorSeverity.High, i);
						else
							errorRecord.SubRecords.Add(sException.ErrorId, this, null, ErrorSeverity.High, i);
					}
				}

				// The record is added only when every server has failed and showError is set.
				if (showError)
					context.AddRecord(errorRecord);
			}
			catch (ThreadAbortException ex)
			{
				// The runtime raises ThreadAbortException again after this block, so the record is
				// not added to the context.
				errorRecord.SubRecords.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
			}
			return ValidationResult.Invalid;
		}

		public RegisterOperation BeginValidate(ProtectedLicenseContext context, bool showError, EventHandler completedHandler)
		{
			// Runs ValidateAtServerCore as a RegisterOperation with null args. completedHandler is
			// passed to the operation.
			return new RegisterOperation(new ValidationHandler(ValidateAtServerCore), context, showError, null, completedHandler);
		}
		#endregion

		private void _cbChanged(object sender, CollectionChangeEventArgs e)
		{
			OnChanged(sender, "Servers", e);
		}

		protected override bool ReadXml(XmlReader reader)
		{
			// Base attributes are read first, and a base failure stops the read. The cache
			// attributes are read only when isPeriodic; otherwise the fields keep their current
			// values.
			if (!base.ReadXml(reader))
				return false;
			servers.Clear();
			string s = reader.GetAttribute("allowedFailures");
			if (s != null)
				allowedFailures = Utility.ToInt32(s);
			else
				allowedFailures = 0;
			s = reader.GetAttribute("serverRetries");
			if (s != null)
				serverRetries = Utility.ToInt32(s);
			else
				serverRetries = 0;
			isPeriodic = reader.GetAttribute("isPeriodic") == "true";
			if (isPeriodic)
			{
				s = reader.GetAttribute("cachePeriodLength");
				if (s != null)
					cachePeriodLength = Utility.ToInt32(s);
				else
					cachePeriodLength = 24;
				s = reader.GetAttribute("cachePeriodExpires");
				if (s != null)
					cachePeriodExpires = Utility.ToDateTime(s);
				else
					cachePeriodExpires = DateTime.MinValue;
				validatedMachine = reader.GetAttribute("validatedMachine");
			}
			// Child elements follow the same pattern as IPAddressLimit. Each Server element needs
			// an address attribute, Limit elements are read as child limits, other elements are
			// skipped, and the closing tag is consumed.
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
						case "Server":
							{
								string url = reader.GetAttribute("address");
								if (url == null)
									return false;
								servers.Add(Utility.ToUri(url));
								reader.Read();
							}
							break;
						case "Limit":
							if (!ReadChildLimit(reader))
								return false;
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

		protected override bool WriteXml(XmlWriter writer, RetryPolicy workingLicenseCache)
		{
			// The base result is ignored. XmlWriter needs attributes before any child content, so
			// the Server elements are written last.
			base.WriteXml(writer, workingLicenseCache);
			if (allowedFailures != 0)
				writer.WriteAttributeString("allowedFailures", allowedFailures.ToString());
			if (isPeriodic)
			{
				writer.WriteAttributeString("isPeriodic", "true");
				if (cachePeriodLength != 24)
					writer.WriteAttributeString("cachePeriodLength", cachePeriodLength.ToString());
				if (validatedMachine != null)
					writer.WriteAttributeString("validatedMachine", validatedMachine);
				if (cachePeriodExpires != DateTime.MinValue)
					writer.WriteAttributeString("cachePeriodExpires", Utility.FromDateTime(cachePeriodExpires));
			}
			if (serverRetries > 0)
				writer.WriteAttributeString("serverRetries", serverRetries.ToString());
			foreach (string server in servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", Utility.FromUri(server));
				writer.WriteEndElement();
			}
			return true;
		}

		/// <summary>
		/// Returns false without a periodic setting or without a machine name. The expiry is the
		/// current UTC time, or info.ExpiresOn when info is given, plus cachePeriodLength hours;
		/// with 24, that is one day later. Going through the property setters applies okEdit and
		/// raises a change event for each value that changes.
		/// </summary>
		public bool TrySetCachePeriod(string machineName, ILicenseInfo info)
		{
			okEdit();
			if (!isPeriodic || machineName == null)
				return false;
			DateTime now = info == null ? DateTime.UtcNow : info.ExpiresOn;
			CachePeriodExpires = now.AddHours(cachePeriodLength);
			ValidatedMachine = machineName;
			return true;
		}

		public bool TrySetCachePeriod(string machineName)
		{
			return TrySetCachePeriod(machineName, null);
		}
	}
}
