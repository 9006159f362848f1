/*
 * Validates a license by sending a "VALIDATE" call to each configured server address in turn,
 * stopping at the first successful response. In periodic mode, a machine profile hash and an
 * expiry time cache a past success, and DelayValidate skips the server call while that cache is
 * current on the same machine. RenewPeriod sets the cached values. For periodic limits, Granted
 * starts one background validation per runtime key on a day when the last recorded auto check is
 * older. The limit reads and writes its settings as XML attributes plus Server child elements, and
 * its setters refuse changes once it is read-only.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.Xml;
using System.Web.Services.Protocols;
using System.Threading;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// This is the limit you want to use to enforce server-based licensing.  You just define a list of redundant servers,
	/// and if the first one is not available, the limit will move on to the second, and so on.
	/// </summary>
	[Serializable]
	public class LicenseServerLimit: DelayedLimit, IServerLimit
	{
		private UriCollection _servers;
		private int _serverRetries;
		private int _allowedFailures;
		private bool _isPeriodic;
		private string _validatedMachine;
		/// <summary>
		/// Cache length in hours. ReadFromXml falls back to 24 when the attribute is absent, and
		/// WriteToXml omits it when the value is 24.
		/// </summary>
		private int _cachePeriodLength = 24;
		/// <summary>
		/// MinValue means no cached period, so by default DelayValidate always calls the server.
		/// </summary>
		private DateTime _cachePeriodExpires = DateTime.MinValue;

		public LicenseServerLimit()
		{
			_servers = new UriCollection();
			// Collection changes are forwarded as change notifications named "Servers".
			_servers.Changed += new CollectionEventHandler(_addresses_Changed);
		}

		private void _addresses_Changed(object sender, CollectionEventArgs e)
		{
			this.OnCollectionChanged(sender, "Servers", e);
		}

		public UriCollection Servers
		{
			get
			{
				return _servers;
			}
		}

		public int ServerRetries
		{
			get
			{
				return _serverRetries;
			}
			set
			{
				// Each setter follows the same rule: it throws once the limit is read-only, and
				// raises OnChanged only when the value actually differs.
				AssertNotReadOnly();
				if (_serverRetries!=value)
				{
					_serverRetries = value;
					OnChanged("ServerRetries");
				}
			}
		}

		public int AllowedFailures
		{
			get
			{
				return _allowedFailures;
			}
			set
			{
				AssertNotReadOnly();
                if (_allowedFailures != value)
                {
                    _allowedFailures = value;
                    OnChanged("AllowedFailures");
                }
			}
		}

		public bool IsPeriodic
		{
			get
			{
				return _isPeriodic;
			}
			set
			{
				AssertNotReadOnly();
                if (_isPeriodic != value)
                {
                    _isPeriodic = value;
                    OnChanged("IsPeriodic");
                }
			}
		}

		public int CachePeriodLength
		{
			get
			{
				return _cachePeriodLength;
			}
			set
			{
				AssertNotReadOnly();
                if (_cachePeriodLength != value)
                {
                    _cachePeriodLength = value;
                    OnChanged("CachePeriodLength");
                }
			}
		}

		public DateTime CachePeriodExpires
		{
			get
			{
				return _cachePeriodExpires;
			}
			set
			{
				AssertNotReadOnly();
				if (_cachePeriodExpires!=value)
				{
					_cachePeriodExpires = value;
					OnChanged("CachePeriodExpires");
				}
			}
		}

		public string ValidatedMachine
		{
			get
			{
				return _validatedMachine;
			}
			set
			{
				AssertNotReadOnly();
				if (_validatedMachine!=value)
				{
					_validatedMachine = value;
					OnChanged("ValidatedMachine");
				}
			}
		}

		public override string Description
		{
			get
			{
				return SR.GetString("M_LicenseServerLimitDescription");
			}
		}

		public override string Name
		{
			get
			{
				return "License Server";
			}
		}

		protected internal override string GetLimitName()
		{
			return "LicenseServer";
		}

		protected internal override void MakeReadOnly ()
		{
			base.MakeReadOnly ();

			// Freezes the server list together with the limit.
			_servers.MakeReadOnly();
		}

		protected internal override ValidationResult DelayValidate(SecureLicenseContext context)
		{
			bool validationRequired = true;
			bool isValid = false;

			if (_isPeriodic)
			{
				// All three must hold to skip the server. Example: with a length of 24, renewed at
				// 10:00, a check at 09:00 the next day on the same machine is served from the
				// cache.
				if (_validatedMachine!=null && _cachePeriodExpires > context.CurrentDateAndTime && MachineProfile.CompareHash(_validatedMachine, MachineProfile.Profile, false) == 0)
				{
					validationRequired = false;
					isValid = true;
					// Granted reads this flag and skips the daily auto-renew.
					context.Items[this.LimitId+"PeriodValid"] = true;
				}
				if (validationRequired)
				{
					ValidationResult result = ValidateAtServer(context, !isValid);
					// Retry passes straight through so the caller can repeat validation.
					if (result == ValidationResult.Retry)
						return result;
					
					isValid |= result == ValidationResult.Valid;
				}

				return isValid ? ValidationResult.Valid : ValidationResult.Invalid;
			}
			else
				return ValidateAtServer(context, true);
		}

		public override ValidationResult Granted(SecureLicenseContext context)
		{
			// The auto-renew check applies only to periodic limits, and only when validation is
			// not delayed or the request asks for no delay.
			if ((!this.DelayValidation || context.RequestInfo.NoDelayed) && _isPeriodic)
			{
				object periodValid = context.Items[this.LimitId+"PeriodValid"];
				if (periodValid == null)
				{
					periodValid = GetPersistentData("LastAutoCheck", null, PersistentDataLocationType.SharedOrUser);
					// The stored value is a tick count, and only dates are compared. Example: a
					// check at 23:00 yesterday triggers a renew today, but a check earlier today
					// does not.
					if (periodValid == null || new DateTime((long)periodValid).Date < DateTime.Now.Date)
					{
						// This runtime flag stops a second background request before RenewFinished
						// has persisted the time.
						if (License.RuntimeState[UniqueId+"AutoRenew"] == null)
						{
							License.RuntimeState[UniqueId+"AutoRenew"] = true;
							// Runs without error reporting, and its result is not awaited here.
							ValidateAtServerAsync(context, false, new EventHandler(RenewFinished));
						}
					}
				}
			}
			
			return base.Granted (context);
		}

		private void RenewFinished(object sender, EventArgs e)
		{
			// Records the time whatever the outcome, because the request raises this handler from
			// its finally block.
			this.SetPersistentData("LastAutoCheck", DateTime.Now.Ticks);
		}

		public ValidationResult ValidateAtServer(SecureLicenseContext context, bool reportError)
		{
			return ValidateAtServerInternal(context, reportError, null);
		}

		private ValidationResult ValidateAtServerInternal(SecureLicenseContext context, bool reportError, object[] args)
		{
			// Collects one sub-record per failing server. It is reported only when every server
			// fails and reportError is true.
			ValidationRecord record = new ValidationRecord("E_CannotValidateAtServer", this, null, ErrorSeverity.Normal);
			// Try each server in the list in order to get the response we need to validate
			if (_servers.Count == 0)
			{
				// With no servers, the sub-record is added but never reported.
				record.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				return ValidationResult.Invalid;
			}
			
			try
			{
				ServerResult result;
				LicenseServerLimit serverLimit;

				foreach (string address in _servers)
				{
					// Servers are tried in list order, and a failed call falls through to the next
					// address.
					result = context.CallServer("VALIDATE", address, this, null, null, false);

					if (result.Success)
					{
						if (result.Retry)
							return ValidationResult.Retry;

						// A success with no license copy counts as valid and leaves the cached
						// period untouched.
						if (result.CopyLicense == null)
						{
							// This is a legacy response, just succeed
							return ValidationResult.Valid;
						}

						// Looks for a limit with the same id in the license copy the server
						// returned.
						serverLimit = result.CopyLicense.Limits.FindLimitById(LimitId) as LicenseServerLimit;
						if (serverLimit != null)
						{
							// We found a matching server license locally, so let's just set the periods
							lock (SecureLicenseManager.AsyncLock)
							{
								_cachePeriodExpires = serverLimit._cachePeriodExpires;
								_validatedMachine = serverLimit._validatedMachine;
								License.Signature = result.CopyLicense.Signature;
							}
							return ValidationResult.Valid;
						}
						// We need to get the server's matching license to be sure it's still valid
						return context.RetryWith(result.CopyLicense.LicenseFile, result.CopyLicense.LicenseId);
					}
					else if (reportError)
					{
						// A SecureLicenseException contributes only its error id. Any other
						// exception, or developer mode, records the full exception instead.
						SecureLicenseException slEx = result.Exception as SecureLicenseException;
						if (slEx == null || context.RequestInfo.DeveloperMode)
							// We had an unexpected exception on the server, this needs to be fixed
							record.SubRecords.Add("E_UnexpectedErrorFromServer", this, result.Exception, ErrorSeverity.Normal, address);
						else
							record.SubRecords.Add(slEx.ErrorId, this, null, ErrorSeverity.Normal, address);
					}
				}

				// Record the fact that we couldn't reach the server
				if (reportError)
					context.ReportError(record);
			}
			catch (ThreadAbortException e)
			{
				// The abort is noted in the record but not reported, and Invalid follows.
				record.SubRecords.Add("E_AbortedByUser", this, e, ErrorSeverity.Low);
			}

			return ValidationResult.Invalid;
		}

		public AsyncValidationRequest ValidateAtServerAsync(SecureLicenseContext context, bool reportError, EventHandler completedHandler)
		{
			// The internal method matches the delegate signature, so it runs on the request's
			// thread with null args.
			return new AsyncValidationRequest(new AsyncValidationMethod (ValidateAtServerInternal), context, reportError, null, completedHandler);
		}
        
		protected override bool ReadFromXml (XmlReader reader)
		{
			if (!base.ReadFromXml (reader))
				return false;

			string attrib;

			// Clearing first keeps repeated reads from piling up servers.
			_servers.Clear();

			attrib = reader.GetAttribute("allowedFailures");
			if (attrib != null)
				_allowedFailures = Toolbox.FastParseInt32(attrib);
			else
				_allowedFailures = 0;

			attrib = reader.GetAttribute("serverRetries");
			if (attrib != null)
				_serverRetries = Toolbox.FastParseInt32(attrib);
			else
				_serverRetries = 0;

			// Only the literal "true" enables periodic mode. When it is off, the cache fields keep
			// their previous values.
			_isPeriodic = reader.GetAttribute("isPeriodic") == "true";
			if (_isPeriodic)
			{
				attrib = reader.GetAttribute("cachePeriodLength");
				if (attrib != null)
					_cachePeriodLength = Toolbox.FastParseInt32(attrib);
				else
					_cachePeriodLength = 24;

				attrib = reader.GetAttribute("cachePeriodExpires");
				if (attrib != null)
					_cachePeriodExpires = Toolbox.FastParseSortableDate(attrib);
				else 
					_cachePeriodExpires = DateTime.MinValue;

				_validatedMachine = reader.GetAttribute("validatedMachine");
			}

			// An empty element is consumed and counts as a complete read.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			// Children are read until the first non-start node, which is consumed and ends the
			// loop.
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Server":
							attrib = reader.GetAttribute("address");
							// A Server element without an address fails the whole read.
							if (attrib == null)
								return false;
							_servers.Add (Toolbox.XmlDecode(attrib));
							reader.Read();
							break;

                        case "Limit":
                            if (!ReadChildLimit(reader))
                                return false;
                            break;

						default:
							// Ignore this element
							reader.Skip();
							break;
					}
				}
				else
				{
					reader.Read();	// Skip this element
					break;
				}
			}

			return true;
		}

		protected override bool WriteToXml (XmlWriter writer, LicenseSaveType signing)
		{
			// The base result is not checked, and writing always reports success.
			base.WriteToXml (writer, signing);

			// Zero values are omitted, and ReadFromXml restores them as 0.
			if (_allowedFailures != 0)
				writer.WriteAttributeString ("allowedFailures", _allowedFailures.ToString());

			if (_isPeriodic)
			{
				writer.WriteAttributeString ("isPeriodic", "true");
				if (_cachePeriodLength != 24)
					writer.WriteAttributeString ("cachePeriodLength", _cachePeriodLength.ToString());
				if (_validatedMachine != null)
					writer.WriteAttributeString("validatedMachine", _validatedMachine);
				if (_cachePeriodExpires != DateTime.MinValue)
					writer.WriteAttributeString("cachePeriodExpires", Toolbox.FormatSortableDate(_cachePeriodExpires));
			}

			if (_serverRetries > 0)
				writer.WriteAttributeString ("serverRetries", _serverRetries.ToString());

			foreach (string address in _servers)
			{
				writer.WriteStartElement ("Server");
				// Encoded to match the XmlDecode call in ReadFromXml.
				writer.WriteAttributeString ("address", Toolbox.XmlEncode (address));
				writer.WriteEndElement ();
			}

			return true;
		}

		public bool RenewPeriod(string machineProfile, IServerRequestContext context)
		{
			AssertNotReadOnly();

			// Returns false without changing anything when the limit is not periodic or the
			// profile is null.
			if (!_isPeriodic || machineProfile == null) // if not periodic or license server didn't want to validate period
				return false;

			// Uses the request context's time when one is given, otherwise the current UTC time.
			DateTime utcNow = context == null ? DateTime.UtcNow : context.CurrentDateAndTime;

			// set parameters for the next validated period
			this.CachePeriodExpires = utcNow.AddHours(_cachePeriodLength);
			this.ValidatedMachine = machineProfile;
			return true;
		}

		public bool RenewPeriod(string machineProfile)
		{
			return RenewPeriod(machineProfile, null);
		}
	}
}
