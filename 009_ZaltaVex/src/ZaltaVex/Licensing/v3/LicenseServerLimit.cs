/*
 * Validates a license against one or more license servers, and can optionally cache a successful
 * validation for a number of hours tied to one machine. When the limit is not periodic, Validate
 * goes straight to ValidateAtServer. When it is periodic, Validate first checks the cached expiry
 * and machine name, and calls the servers only if that cache does not apply. ValidateAtServer
 * tries each server URI in order and stops at the first success; it may adopt cache fields and a
 * signature from a copy license the server returns. ReadXml and WriteXml persist servers, counts
 * and cache fields as attributes and child Server elements, and MarkValidated fills the cache.
 */
using System;
using System.Collections;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    [Serializable()]
    internal class LicenseServerLimit : DelayedLimit, IServerLimit
    {
        /// <summary>
        /// Server URIs tried in collection order by ValidateAtServer.
        /// </summary>
        private UriCollection m_servers;
        private int m_retries;
        private int m_allowedFailures;

        private bool m_isPeriodic;
        /// <summary>
        /// Cache length in hours, added to a base time in MarkValidated; 24 is also the default
        /// ReadXml restores and the value WriteXml leaves out.
        /// </summary>
        private int m_cachePeriodLength = 24;
        /// <summary>
        /// MinValue is the no-cache value; it is not written to XML and is restored when the
        /// attribute is absent.
        /// </summary>
        private DateTime m_cachePeriodExpires = DateTime.MinValue;
        /// <summary>
        /// Machine that last validated; Validate accepts the cache only when this compares equal to
        /// StringUtility.MachineName.
        /// </summary>
        private string m_validatedMachine;

        public LicenseServerLimit()
        {
            m_servers = new UriCollection();
            // Forwards any change to the server collection as a change to this limit's "Servers"
            // property.
            m_servers.Changed += new FeatureEventHandler(mServer_Changed);
        }

        private void mServer_Changed(object sender, CollectionChangeArgs e)
        {
            OnChanged(sender, "Servers", e);
        }

        public UriCollection Servers
        {
            get
            {
                return m_servers;
            }
        }

        public int ServerRetries
        {
            get
            {
                return m_retries;
            }
            set
            {
                // CheckSetProperty runs even when the value is unchanged, while OnPropertyChanged
                // fires only when it differs; the other setters follow the same pattern.
                CheckSetProperty();

                if (m_retries != value)
                {
                    m_retries = value;

                    OnPropertyChanged("ServerRetries");
                }
            }
        }

        public int AllowedFailures
        {
            get
            {
                return m_allowedFailures;
            }
            set
            {
                CheckSetProperty();

                if (m_allowedFailures != value)
                {
                    m_allowedFailures = value;

                    OnPropertyChanged("AllowedFailures");
                }
            }
        }

        public bool IsPeriodic
        {
            get
            {
                return m_isPeriodic;
            }
            set
            {
                CheckSetProperty();
                if (m_isPeriodic != value)
                {
                    m_isPeriodic = value;
                    OnPropertyChanged("IsPeriodic");
                }
            }
        }

        public int CachePeriodLength
        {
            get
            {
                return m_cachePeriodLength;
            }
            set
            {
                CheckSetProperty();
                if (m_cachePeriodLength != value)
                {
                    m_cachePeriodLength = value;
                    OnPropertyChanged("CachePeriodLength");
                }
            }
        }

        public DateTime CachePeriodExpires
        {
            get
            {
                return m_cachePeriodExpires;
            }
            set
            {
                CheckSetProperty();
                if (m_cachePeriodExpires != value)
                {
                    m_cachePeriodExpires = value;
                    OnPropertyChanged("CachePeriodExpires");
                }
            }
        }

        public string ValidatedMachine
        {
            get
            {
                return m_validatedMachine;
            }
            set
            {
                CheckSetProperty();
                if (m_validatedMachine != value)
                {
                    m_validatedMachine = value;
                    OnPropertyChanged("ValidatedMachine");
                }
            }
        }

        public override string Description
        {
            get
            {
                return LicenseLog.Format("M_LicenseServerLimitDescription", new object[0]);
            }
        }

        public override string Name
        {
            get
            {
                return "License Server";
            }
        }

        protected internal override string GetLimitTypeName()
        {
            return "LicenseServer";
        }

        protected internal override void Reset()
        {
            base.Reset();
            m_servers.OnOwned();
        }

        protected internal override ValidationResult Validate(LicenseContext2 ctx)
        {
            // Without periodic caching, every validation contacts a server and shows its messages.
            if (!IsPeriodic)
                return ValidateAtServer(ctx, true);

            bool valid = false;
            bool displayServerMessages = true;

            // The cache applies only when all three hold. Example: ValidatedMachine equals this
            // machine and CachePeriodExpires is 12:00 with ctx.StartTime at 09:00, so the result
            // is Valid with no server call and "PeriodValid" is recorded under this LimitId.
            if (ValidatedMachine != null && CachePeriodExpires > ctx.StartTime && StringUtility.Compare(ValidatedMachine, StringUtility.MachineName, false) == 0)
            {
                valid = true;
                displayServerMessages = false;
                ctx.Properties[LimitId + "PeriodValid"] = true;
            }

            if (displayServerMessages)
            {
                // This branch runs only when the cache did not apply, so valid is still false and
                // messages are shown.
                ValidationResult res = ValidateAtServer(ctx, !valid);
                // Retry is passed straight back so the caller can repeat the attempt instead of
                // treating it as a failure.
                if (res == ValidationResult.Retry)
                    return res;

                valid |= res == ValidationResult.Valid;
            }

            return valid ? ValidationResult.Valid : ValidationResult.Invalid;
        }

        public override ValidationResult Granted(LicenseContext2 context)
        {
            return base.Granted(context);
        }

        public ValidationResult ValidateAtServer(LicenseContext2 context, bool displayMessages)
        {
            return ValidateAtServer(context, displayMessages, null);
        }

        private ValidationResult ValidateAtServer(LicenseContext2 context, bool displayMessages, object[] uris)
        {
            // Collects a sub-record per failed server so all failures are reported together at the
            // end.
            ValidationRecord choice = new ValidationRecord("E_CannotValidateAtServer", this, null, ErrorSeverity.Normal, new object[0]);

            int serverCount = m_servers.Count;

            // With no servers configured the method returns Invalid before any server is
            // contacted.
            if (serverCount == 0)
            {
                choice.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low, new object[0]);
                return ValidationResult.Invalid;
            }

            string uri;

            try
            {
                foreach (string uriTemp in (IEnumerable)m_servers)
                {
                    uri = uriTemp;

                    // Servers are queried one at a time; the first successful answer ends the
                    // loop, and later servers are not tried.
                    ServerResult res = context.ValidateAtServer("VALIDATE", uri, this, null, null, false);

                    if (res.Success)
                    {
                        if (res.Retry)
                            return ValidationResult.Retry;

                        // A success with no copy license is enough for Valid.
                        if ((object)res.CopyLicense == null)
                            return ValidationResult.Valid;

                        // A copy license carrying a limit of this type with the same LimitId
                        // supplies the server's cache expiry, machine and the license signature.
                        // They are copied under LicenseValidator.secondarySyncRoot so all three
                        // change together for other code holding that lock.
                        LicenseServerLimit sLimit = res.CopyLicense.Limits.FindLimit(LimitId) as LicenseServerLimit;

                        if ((object)sLimit != null)
                        {
                            lock (LicenseValidator.secondarySyncRoot)
                            {
                                m_cachePeriodExpires = sLimit.m_cachePeriodExpires;
                                m_validatedMachine = sLimit.m_validatedMachine;

                                License.Signature = res.CopyLicense.Signature;
                            }

                            return ValidationResult.Valid;
                        }
                        else
                        {
                            // A copy license without a matching server limit is handed to the
                            // context, and its result becomes this validation's result.
                            return context.ProcessCopyLicense(res.CopyLicense.LicenseFile, res.CopyLicense.LicenseId);
                        }
                    }
                    else
                    {
                        if (displayMessages)
                        {
                            // The server's own error id is used for a SecureLicenseException
                            // outside trial mode. Otherwise a generic error is recorded with the
                            // exception attached; both records take the failing URI as an
                            // argument.
                            SecureLicenseException ex = res.Exception as SecureLicenseException;

                            if ((object)ex != null && !context.Product.ProductTrialMode)
                            {
                                choice.SubRecords.Add(ex.ErrorId, this, null, ErrorSeverity.High, new object[] { uri });
                            }
                            else
                            {
                                choice.SubRecords.Add("E_UnexpectedErrorFromServer", this, res.Exception, ErrorSeverity.High, new object[] { uri });
                            }
                        }
                    }
                }

                // Reached only after every server failed.
                if (displayMessages)
                    context.Fail(choice);
            }
            catch (System.Threading.ThreadAbortException abortEx)
            {
                // The runtime re-raises ThreadAbortException at the end of this catch unless the
                // abort is reset, so the abort is only logged here.
                choice.SubRecords.Add("E_AbortedByUser", this, abortEx, ErrorSeverity.Low, new object[0]);
            }

            return ValidationResult.Invalid;
        }

        public AsyncValidation CreateAsyncValidation(LicenseContext2 context, bool displayMessages, EventHandler callback)
        {
            // Wraps the private overload with a null uris argument, the same as the public
            // two-argument overload.
            return new AsyncValidation(new ValidationCallback(ValidateAtServer), context, displayMessages, null, callback);
        }

        protected override bool ReadXml(XmlReader reader)
        {
            if (base.ReadXml(reader))
            {
                // Cleared first so a repeated read replaces the servers instead of appending to
                // them.
                m_servers.Clear();

                string s = reader.GetAttribute("allowedFailures");
                if (s != null)
                    m_allowedFailures = XmlValueConverter.ToInt32(s);
                else
                    m_allowedFailures = 0;

                s = reader.GetAttribute("serverRetries");
                if (s != null)
                    m_retries = XmlValueConverter.ToInt32(s);
                else
                    m_retries = 0;

                // Only the exact string "true" enables caching. The cache attributes are read only
                // in that case; otherwise the cache fields keep their prior values.
                m_isPeriodic = reader.GetAttribute("isPeriodic") == "true";
                if (m_isPeriodic)
                {
                    s = reader.GetAttribute("cachePeriodLength");
                    if (s != null)
                        m_cachePeriodLength = XmlValueConverter.ToInt32(s);
                    else
                        m_cachePeriodLength = 24;

                    s = reader.GetAttribute("cachePeriodExpires");
                    if (s != null)
                        m_cachePeriodExpires = XmlValueConverter.ToDateTime(s);
                    else
                        m_cachePeriodExpires = DateTime.MinValue;

                    m_validatedMachine = reader.GetAttribute("validatedMachine");
                }

                // A self-closing element has no Server children, so the reader is moved past it
                // and the read succeeds.
                if (reader.IsEmptyElement)
                {
                    reader.Read();
                    return true;
                }

                reader.Read();

                // Reads child elements until a non-start node, normally the closing tag, which is
                // consumed before leaving. A Server without an address fails the whole read, and
                // unknown elements are skipped with their content.
                while (!reader.EOF)
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name)
                        {
                            case "Server":
                                s = reader.GetAttribute("address");

                                if (s != null)
                                {
                                    m_servers.Add(XmlValueConverter.ToUri(s));
                                    reader.Read();
                                }
                                else
                                {
                                    return false;
                                }
                                break;

                            case "Limit":
                                if (!ReadLimitFromXml(reader))
                                {
                                    return false;
                                }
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

            return false;
        }

        protected override bool WriteXml(XmlWriter writer, SyncState lockState)
        {
            base.WriteXml(writer, lockState);

            // Attributes equal to their ReadXml defaults are omitted. Because serverRetries is
            // written only when positive, a value of -1 is not saved and reads back as 0.
            if (m_allowedFailures != 0)
                writer.WriteAttributeString("allowedFailures", m_allowedFailures.ToString());

            if (IsPeriodic)
            {
                writer.WriteAttributeString("isPeriodic", "true");

                if (CachePeriodLength != 24)
                    writer.WriteAttributeString("cachePeriodLength", CachePeriodLength.ToString());

                if ((object)ValidatedMachine != null)
                    writer.WriteAttributeString("validatedMachine", ValidatedMachine);

                if (CachePeriodExpires != DateTime.MinValue)
                    writer.WriteAttributeString("cachePeriodExpires", XmlValueConverter.ToXmlString(CachePeriodExpires));
            }
            if (m_retries > 0)
                writer.WriteAttributeString("serverRetries", m_retries.ToString());

            // Each URI is written as an empty Server element, which ReadXml reads back through its
            // address attribute.
            foreach (string uri in (IEnumerable)m_servers)
            {
                writer.WriteStartElement("Server");
                writer.WriteAttributeString("address", XmlValueConverter.ToUriString(uri));
                writer.WriteEndElement();
            }

            return true;
        }

        public bool MarkValidated(string validationMachine, ILicenseInfo info)
        {
            // The check runs even when nothing is then changed.
            CheckSetProperty();

            // Returns false and leaves the cache untouched when the limit is not periodic or no
            // machine is given.
            if (IsPeriodic && validationMachine != null)
            {
                // The base time is the current UTC time, or info.ExpiresOn when info is given.
                // Example: base 10:00 with CachePeriodLength 24 makes the cache expire at 10:00
                // the next day.
                DateTime serverTime = (info == null ? DateTime.UtcNow : info.ExpiresOn);
                CachePeriodExpires = serverTime.AddHours(CachePeriodLength);

                ValidatedMachine = validationMachine;

                return true;
            }

            return false;
        }

        public bool MarkValidated(string validationMachine)
        {
            // Passing null info makes the cache period start from the current UTC time.
            return MarkValidated(validationMachine, null);
        }
    }
}
