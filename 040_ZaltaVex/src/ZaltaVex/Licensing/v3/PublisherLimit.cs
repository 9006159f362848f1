using System;
using System.Security.Permissions;
using System.Diagnostics;
using System.Security;
using System.Xml;
using System.Collections;
using System.Globalization;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>Specifies that the licensed member can only be use by a specific publisher assembly.</summary>
    [Serializable]
    public class PublisherLimit : Limit {

		string _publisherName;
		string _publicKeyToken;
		bool _forceStrongNameVerification = true;
		bool _checkOnce = true;

        /// <target target="docs">See <see cref="Limit"/>.</target>
        public override string Description { get { return SR.GetString("M_PublisherLimitDescription"); } }

        /// <target target="docs">See <see cref="Limit"/>.</target>
        public override string Name { get { return "Publisher"; } }

        /// <summary>Gets or sets the name of the publisher.</summary>
		public string PublisherName { get { return _publisherName; } set { AssertNotReadOnly(); if (_publisherName != value) { _publisherName = value; OnChanged("PublisherName"); } } }
		
        /// <summary>Gets of sets the public key token portion of the publisher's strong name.</summary>
		public string PublicKeyToken { get { return _publicKeyToken; } set { AssertNotReadOnly(); if (_publicKeyToken != value) { _publicKeyToken = value; OnChanged("PublicKeyToken"); } } }

		/// <summary>Gets or sets whether or not licensed assembly's strong name is verified.</summary>
		/// <remarks>When 'true', the licensed publisher's assembly will be verified to have not been 
		/// altered after being signed.</remarks>
		public bool ForceStrongNameVerification { get { return _forceStrongNameVerification; } set { AssertNotReadOnly(); if (_forceStrongNameVerification != value) { _forceStrongNameVerification = value; OnChanged("ForceStrongNameVerification"); } } }

		/// <summary>Gets or sets whether or not the publisher is only checked once per process.</summary>
		/// <remarks>When 'false', the licensed publisher's that uses the license is checked on every call to the license.
		/// This could be wasteful and slow. When 'true', callers of the license are remembered.</remarks>
		public bool CheckOnce { get { return _checkOnce; } set { AssertNotReadOnly(); if (_checkOnce != value) { _checkOnce = value; OnChanged("CheckOnce"); } } }

		protected bool IsPublisherValid(SecureLicenseContext context) {
            // The cache key joins this limit's id with the expected token, so each limit keeps its
            // own verdict in the context. A stored 1 or 0 is returned at once, and the stack is
            // not walked again for this context.
            var key = LimitId + _publicKeyToken;
			object vout = context.Items[key];
			if (vout != null) return (int) vout == 1;
			var stackTrace = context.StackTrace;
            var assemblyList = new ArrayList(stackTrace.FrameCount);
            for (var i = 0; i < stackTrace.FrameCount; i++) {
                var mb = stackTrace.GetFrame(i).GetMethod();
				if (mb == null) continue;
                var type = mb.DeclaringType;
                // Frames from the licensing assembly itself and from the core library are ignored,
                // so only the calling assemblies can satisfy the limit.
                if (type == null || type.Assembly == null || type.Assembly == typeof (SecureLicense).Assembly || type.Assembly == typeof (object).Assembly) continue;
                // Each assembly is examined only once, however many of its frames are on the
                // stack.
                if (assemblyList.Contains(type.Assembly.FullName)) continue;
				assemblyList.Add(type.Assembly.FullName);
                var typeAssembly = mb.DeclaringType.Assembly;
                var fullName = typeAssembly.FullName;
                string publicKeyToken = null;
                var index = fullName.IndexOf("PublicKeyToken=");
                var startIndex = 0;
                if (index > -1) {
                    index += 15;
                    startIndex = fullName.IndexOf(',', index);
                    if (startIndex > -1) publicKeyToken = fullName.Substring(index, startIndex - index);
                    else publicKeyToken = fullName.Substring(index);
                }
                // The comparison is case-sensitive. An unsigned assembly shows
                // "PublicKeyToken=null", and its token is compared as the text "null".
                // Non-matching assemblies are passed over and the walk goes on.
                if (index == -1 || string.Compare(_publicKeyToken, publicKeyToken, false, CultureInfo.InvariantCulture) != 0) continue;
				// When verification is forced, a matching assembly that has a location but fails
				// Check.Crc does not count. The search continues with the next frame.
				if (_forceStrongNameVerification && typeAssembly.Location != null && !Check.Crc(typeAssembly.Location)) continue;
				context.Items[key] = 1;
				return true;
            }
            // A failure is cached as well, so later checks in this context fail without another
            // stack walk.
            context.Items[key] = 0;
			return false;
		}

        /// <target target="docs">See <see cref="Limit.Validate"/>.</target>
        public override ValidationResult Validate(SecureLicenseContext context) {
            if (!IsPublisherValid(context)) {
                string prettyName = _publisherName;
                // Without a publisher name, the error message names the publisher by its token
                // instead.
                if (prettyName == null) prettyName = SR.GetString("E_PublisherWithToken", _publicKeyToken);
                return context.ReportError("E_InvalidPublisher", this, prettyName);
            }
            return base.Validate(context);
        }

        /// <target target="docs">See <see cref="Limit.Granted"/>.</target>
        public override ValidationResult Granted(SecureLicenseContext context) {
			// With CheckOnce set, Granted relies on the check already made in Validate and does
			// not repeat it.
			if (!_checkOnce && !IsPublisherValid(context)) {
                string prettyName = _publisherName;
                if (prettyName == null) prettyName = SR.GetString("E_PublisherWithToken", _publicKeyToken);
                return context.ReportError("E_InvalidPublisher", this, prettyName);
            }
			return base.Granted(context);
		}

        public override PeekResult Peek(SecureLicenseContext context) {
            if (!IsPublisherValid(context)) return PeekResult.Invalid;
            return base.Peek(context);
        }

        /// <summary>
        /// A limit without a token is not written, and false is returned to the caller.
        /// </summary>
        protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing) {
            if (_publicKeyToken == null) return false;
            writer.WriteAttributeString("token", _publicKeyToken);
            if (_publisherName != null) writer.WriteAttributeString("publisher", _publisherName);
			// Both flags default to true, so only a false value is written. ReadFromXml treats a
			// missing attribute as true.
			if (!_checkOnce) writer.WriteAttributeString("checkOnce", "false");
			if (!_forceStrongNameVerification) writer.WriteAttributeString("forceVerification", "false");
			return true;
        }	

		protected override bool ReadFromXml(XmlReader reader) {
            _publicKeyToken = reader.GetAttribute("token");
			if (_publicKeyToken == null) return false;
            _publisherName = reader.GetAttribute("publisher");
            // Any value other than "false", including a missing attribute, turns the setting on.
            _forceStrongNameVerification = reader.GetAttribute("forceVerification") != "false";
			_checkOnce = reader.GetAttribute("checkOnce") != "false";
			return ReadChildLimits(reader);
		}
	}
}
