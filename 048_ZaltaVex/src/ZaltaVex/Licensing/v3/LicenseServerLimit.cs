/*
 * Checks a license by asking one or more servers, with an option to cache a successful check for a
 * set number of hours on one machine. DelayValidate either accepts a cached period that is still
 * open for the current machine, or falls through to DoServerValidation. DoServerValidation tries
 * each server in turn and, on success, copies the cache expiry and machine from the server's
 * matching limit or applies a license file the server returned. Settings and cache state
 * round-trip through ReadFromXml and WriteToXml as attributes plus Server child elements.
 * RestoreCachedValidation opens a new cache period starting from now.
 */
using System;
using System.Text;
using System.Xml;
using System.Threading;

namespace ZaltaVex.Licensing.v3
{
	#region LicenseServerLimit Class
	/// <summary>
	/// Limit that instructs ZaltaVex Server to check licenses.
	/// </summary>
	/// <threadsafety instance="true"/>
	[Serializable]
	internal class LicenseServerLimit : DelayedLimit, IServerLimit
	{
		// PRIVATE MEMBERS

		private UriCollection _servers;
		private int _serverRetries;
		private int _allowedFailures;
		private bool _isPeriodic;
		/// <summary>
		/// Cache period length in hours. RestoreCachedValidation adds it to the current UTC time,
		/// and 24 is both the default and the value WriteToXml leaves out.
		/// </summary>
		private int _cachePeriodLength = 24;
		/// <summary>
		/// DateTime.MinValue cannot compare later than any effective date, so it acts as "no cached
		/// period".
		/// </summary>
		private DateTime _cachePeriodExpires = DateTime.MinValue;
		/// <summary>
		/// Machine code the cached period belongs to; while it is null, DelayValidate never takes
		/// the cached shortcut.
		/// </summary>
		private string _validatedMachine = null;

		// CONSTRUCTORS

		/// <include file='Documentation.xml' path='/InlineDocs/ClassDescription[@name="LicenseServerLimit"]/ClassDescriptionInternal/*'/>
		public LicenseServerLimit() : base()
		{
			_servers = new UriCollection();
			// Edits to the server list are reported as a change of this limit's "Servers"
			// property.
			_servers.Changed += new CollectionChangedHandler(_servers_Changed);
		}

		private void _servers_Changed(object sender, CollectionChangeArgs e)
		{
			RaiseChanged(sender, "Servers", e);
		}

		public UriCollection Servers
		{
			get { return _servers; }
		}

		#region IServerLimit Members

		/// <include file='Documentation.xml' path='/InlineDocs/PropertyValues[@name="IServerLimit.ServerRetries"]/AccessReadWriteInternal/*'/>
		public int ServerRetries
		{
			get
			{
				return _serverRetries;
			}
			set
			{
				// BeginLicenseEdit runs before the equality test, so it is called even when the
				// value is unchanged; the change notification is raised only on a real change, and
				// every setter below follows this pattern.
				BeginLicenseEdit();

				if (_serverRetries != value)
				{
					_serverRetries = value;
					RaisePropertyChanged("ServerRetries");
				}
			}
		}

		/// <include file='Documentation.xml' path='/InlineDocs/PropertyValues[@name="IServerLimit.AllowedFailures"]/AccessReadWriteInternal/*'/>
		public int AllowedFailures
		{
			get
			{
				return _allowedFailures;
			}
			set
			{
				BeginLicenseEdit();

				if (_allowedFailures != value)
				{
					_allowedFailures = value;
					RaisePropertyChanged("AllowedFailures");
				}
			}
		}

		#endregion

		#region ICachedLimit Members

		/// <include file='Documentation.xml' path='/InlineDocs/PropertyValues[@name="ICachedLimit.IsPeriodic"]/AccessReadWriteInternal/*'/>
		public bool IsPeriodic
		{
			get { return _isPeriodic; }
			set
			{
				BeginLicenseEdit();

				if (_isPeriodic != value)
				{
					_isPeriodic = value;
					RaisePropertyChanged("IsPeriodic");
				}
			}
		}

		/// <include file='Documentation.xml' path='/InlineDocs/PropertyValues[@name="ICachedLimit.CachePeriodLength"]/AccessReadWriteInternal/*'/>
		public int CachePeriodLength
		{
			get { return _cachePeriodLength; }
			set
			{
				BeginLicenseEdit();

				if (_cachePeriodLength != value)
				{
					_cachePeriodLength = value;
					RaisePropertyChanged("CachePeriodLength");
				}
			}
		}

		/// <include file='Documentation.xml' path='/InlineDocs/PropertyValues[@name="ICachedLimit.CachePeriodExpires"]/AccessReadWriteInternal/*'/>
		public DateTime CachePeriodExpires
		{
			get { return _cachePeriodExpires; }
			set
			{
				BeginLicenseEdit();

				if (_cachePeriodExpires != value)
				{
					_cachePeriodExpires = value;
					RaisePropertyChanged("CachePeriodExpires");
				}
			}
		}

		/// <include file='Documentation.xml' path='/InlineDocs/PropertyValues[@name="ICachedLimit.ValidatedMachine"]/AccessReadWriteInternal/*'/>
		public string ValidatedMachine
		{
			get { return _validatedMachine; }
			set
			{
				BeginLicenseEdit();

				if (_validatedMachine != value)
				{
					_validatedMachine = value;
					RaisePropertyChanged("ValidatedMachine");
				}
			}
		}

		#endregion

		#region Overrides

		/// <include file='Documentation.xml' path='/InlineDocs/PropertyValues[@name="LicenseServerLimit.Description"]/AccessReadOnly/*'/>
		public override string Description
		{
			get { return ResourceStrings.GetString("M_LicenseServerLimitDescription"); }
		}

		/// <include file='Documentation.xml' path='/InlineDocs/PropertyValues[@name="LicenseServerLimit.Name"]/AccessReadOnly/*'/>
		public override string Name
		{
			get { return "License Server"; }
		}

		/// <exclude/>
		protected internal override string GetLimitName()
		{
			// Internal limit name, distinct from the display Name "License Server".
			return "LicenseServer";
		}

		/// <exclude/>
		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();

			// The server collection is frozen along with the limit, so its contents cannot change
			// afterwards.
			_servers.MakeReadOnly();
		}

		/// <exclude/>
		protected internal override ValidationResult DelayValidate(SecureLicenseContext context)
		{
			if (_isPeriodic)
			{
				// For example, with a cached expiry of 10:00 and an effective date of 09:00 on the
				// recorded machine, the result is Valid without contacting any server.
				if (_validatedMachine != null
					&& _cachePeriodExpires > context.EffectiveDate
					&& MachineIdentity.Compare(_validatedMachine, MachineIdentity.MachineCode, false) == 0)
				{
					// Marks in the context's shared values, keyed by this limit's Id plus
					// "PeriodValid", that the result came from the cached period.
					context.Values[this.Id + "PeriodValid"] = true;
					return ValidationResult.Valid;
				}
				else
				{
					ValidationResult result = Validate2(context, true);
					// Retry and Valid pass through unchanged; any other server outcome is reported
					// as Invalid.
					if (result == ValidationResult.Retry || result == ValidationResult.Valid)
						return result;

					return ValidationResult.Invalid;
				}
			}
			else
			{
				// Without periodic caching, every validation goes to the servers and their result
				// is returned as is.
				return Validate2(context, true);
			}
		}

		/// <include file='Documentation.xml' path='/InlineDocs/MethodDescription[@name="Limit.Granted"]/MethodDescriptionInternal/*'/>
		public override ValidationResult Granted(SecureLicenseContext context)
		{
			return base.Granted(context);
		}

		#endregion

		#region Method

		/// <include file='Documentation.xml' path='/InlineDocs/MethodDescription[@name="LicenseServerLimit.Validate"]/MethodDescriptionInternal/*'/>
		public ValidationResult Validate2( SecureLicenseContext context, bool goToServer)
		{
			// Passes no extra arguments, so this synchronous call runs the same routine that
			// CreateValidationJob wraps for asynchronous use.
			return DoServerValidation(context, goToServer, null);
		}

		#endregion

		#region Helper Methods

		private ValidationResult DoServerValidation(SecureLicenseContext context, bool goToServer, object[] v)
		{
			// Built up front so that each failing server can add a sub-record to it; it is handed
			// to the context only after the loop ends with goToServer set.
			ValidationRecord invalidRecord = new ValidationRecord("E_CannotValidateAtServer", this, null, ErrorSeverity.Normal);

			// An empty server list fails at once without contacting anything.
			if (_servers.Count == 0)
			{
				invalidRecord.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				return ValidationResult.Invalid;
			}

			try
			{
				// Servers are tried in list order, and the first successful response decides the
				// result; a failed server moves the loop on to the next one.
				foreach (string server in _servers) {
					ServerResult result = context.SendServerRequest("VALIDATE", server, this, null, null, false);

					if (result.Success)
					{
						if (result.Retry)
							return ValidationResult.Retry;

						// A success with no response body counts as Valid and changes no cached
						// state.
						if (result.ServerResponse == null) return ValidationResult.Valid;

						// Looks in the returned license for a limit with this limit's Id; if it is
						// a LicenseServerLimit, its cache expiry and machine are adopted here.
						LicenseServerLimit serverLimit = result.ServerResponse.Limits.Find(this.Id) as LicenseServerLimit;
						if (serverLimit != null)
						{
							// Holding the provider's load lock keeps these three assignments
							// together with respect to other code that takes the same lock.
							lock (SecureLicenseProvider.loadLock)
							{
								_cachePeriodExpires = serverLimit._cachePeriodExpires;
								_validatedMachine = serverLimit._validatedMachine;
								License.ExpirationData = result.ServerResponse.ExpirationData;
							}
							return ValidationResult.Valid;
						}

						// If the response has no matching limit, the license file it carries is
						// applied, and that outcome becomes the result.
						return context.ApplyLicenseFile(result.ServerResponse.LicenseFile, result.ServerResponse.SourcePath);
					}
					else
					{
						// Errors are recorded only when goToServer is set.
						if (goToServer)
						{
							SecureLicenseException se = result.Error as SecureLicenseException;
							// Errors that are not license exceptions, or any error in developer
							// mode, are recorded with the exception itself; otherwise only the
							// exception's message resource is recorded.
							if (se == null || context.Options.DeveloperMode)
							{
								invalidRecord.SubRecords.Add("E_UnexpectedErrorFromServer", this, result.Error, ErrorSeverity.High, server);
							}
							else
							{
								invalidRecord.SubRecords.Add(se.MessageResource, this, null, ErrorSeverity.High, server);
							}
						}
					}
				}

				if (goToServer)
					context.AddValidationRecord(invalidRecord);
			}
			catch (ThreadAbortException ex)
			{
				// An aborted thread is recorded as a user abort, and the method falls through to
				// Invalid.
				invalidRecord.SubRecords.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
			}

			return ValidationResult.Invalid;
		}

		/// <exclude/>
		public AsyncLicenseOperation CreateValidationJob(SecureLicenseContext context, bool goToServer, EventHandler completedHandler)
		{
			// Wraps DoServerValidation in a callback so the same server loop can run as an
			// asynchronous operation, with completedHandler handed to that operation.
			return new AsyncLicenseOperation(new ValidationCallback(DoServerValidation), context, goToServer, null, completedHandler);
		}

		/// <include file='Documentation.xml' path='/InlineDocs/MethodDescription[@name="Limit.ReadFromXml"]/MethodDescriptionInternal/*'/>
		protected override bool ReadFromXml(XmlReader reader)
		{
			// The base class reads its part first, and a failure there stops reading.
			if (!base.ReadFromXml(reader)) return false;

			UriCollection servers = _servers;
			// Clearing first means a read replaces the server list rather than adding to it.
			servers.Clear();

			// Runs at most once; the loop only exists so that break can leave it early.
			while (true) // for break
			{
				// Missing numeric attributes default to 0.
				_allowedFailures = (reader.GetAttribute("allowedFailures") != null
					? ConfigValues.Int32Parse(reader.GetAttribute("allowedFailures"))
					: 0);

				_serverRetries = (reader.GetAttribute("serverRetries") != null
					? ConfigValues.Int32Parse(reader.GetAttribute("serverRetries"))
					: 0);

				// Only the exact text "true" enables periodic caching; the cache attributes are
				// read only in that case, otherwise the current values are kept.
				_isPeriodic = (reader.GetAttribute("isPeriodic") == "true");
				if (_isPeriodic)
				{
					_cachePeriodLength = (reader.GetAttribute("cachePeriodLength") != null
						? ConfigValues.Int32Parse(reader.GetAttribute("cachePeriodLength"))
						: 24);
					_cachePeriodExpires = (reader.GetAttribute("cachePeriodExpires") != null
						? ConfigValues.FromUniversalString(reader.GetAttribute("cachePeriodExpires"))
						: DateTime.MinValue);
					_validatedMachine = reader.GetAttribute("validatedMachine");
				}

				// An empty element has no Server or Limit children, so the reader just steps past
				// it.
				if (reader.IsEmptyElement)
				{
					reader.Read();
					break;
				}

				reader.Read();

				while (!reader.EOF)
				{
					// Server children add an address, and a Server without an address fails the
					// read; Limit children go to ReadChild; any other element is skipped whole.
					if (reader.IsStartElement())
					{
						switch (reader.Name)
						{
							case "Server":
								{
									string address = reader.GetAttribute("address");
									if (address != null)
									{
										_servers.Add(ConfigValues.FromUniversalUri(address));
										// Moves past the Server start tag so the loop sees the
										// next node.
										reader.Read();
									}
									else
									{
										return false;
									}
									break;
								}
							case "Limit":
								{
									if (ReadChild(reader))
									{
										break;
									}
									else
									{
										return false;
									}
								}
							default:
								{
									reader.Skip();
									break;
								}
						}
						continue;
					}

					// The first node that is not a start element ends this limit's content; it is
					// consumed and reading succeeds.
					reader.Read();
					return true;
				}

				break;
			}

			return true;
		}

		/// <include file='Documentation.xml' path='/InlineDocs/MethodDescription[@name="Limit.WriteToXml"]/MethodDescriptionInternal/*'/>
		protected override bool WriteToXml(XmlWriter writer, SerializationMode signing)
		{
			// Attributes are written only when they differ from the defaults ReadFromXml assumes,
			// so an omitted allowedFailures or cachePeriodLength reads back as 0 or 24.
			if (!base.WriteToXml(writer, signing)) return false;

			if (_allowedFailures != 0)
				writer.WriteAttributeString("allowedFailures", _allowedFailures.ToString());

			// Cache attributes are written only when periodic, matching ReadFromXml, which reads
			// them only in that case.
			if (_isPeriodic)
			{
				writer.WriteAttributeString("isPeriodic", "true");
				if (_cachePeriodLength != 24)
					writer.WriteAttributeString("cachePeriodLength", _cachePeriodLength.ToString());

				if (_validatedMachine != null)
					writer.WriteAttributeString("validatedMachine", _validatedMachine);

				if (_cachePeriodExpires != DateTime.MinValue)
					writer.WriteAttributeString("cachePeriodExpires", ConfigValues.ToUniversalString(_cachePeriodExpires));
			}

			if (_serverRetries > 0)
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());

			// Each server becomes an empty Server element with an address attribute, which the
			// "Server" case of ReadFromXml reads back.
			foreach (string server in _servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", ConfigValues.ToUniversalUri(server));
				writer.WriteEndElement();
			}

			return true;
		}
		#endregion

		#region ICachedLimit Members

		/// <include file='Documentation.xml' path='/InlineDocs/MethodDescription[@name="ICachedLimit.SaveExpirationData"]/MethodDescriptionInternal/*'/>
		public bool RestoreCachedValidation(string machineCode, SaveExpirationOptions options)
		{
			BeginLicenseEdit();

			// Returns false and leaves the cache untouched when caching is off or no machine code
			// is given.
			if (!_isPeriodic || machineCode == null) return false;

			// For example, with a length of 24 and options.UtcNow at 08:00, the period expires at
			// 08:00 the next day; going through the setters raises the change notifications.
			CachePeriodExpires = (options == null ? DateTime.UtcNow : options.UtcNow).AddHours(_cachePeriodLength);
			ValidatedMachine = machineCode;

			return true;
		}

		/// <include file='Documentation.xml' path='/InlineDocs/MethodDescription[@name="ICachedLimit.SaveExpirationData"]/MethodDescriptionInternal/*'/>
		public bool RestoreCachedValidation(string machineCode)
		{
			// Uses the current UTC time as the start of the period.
			return RestoreCachedValidation(machineCode, null);
		}
		#endregion

	}
	#endregion

}
