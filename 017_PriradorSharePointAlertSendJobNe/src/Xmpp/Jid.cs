using System;
using System.Text.RegularExpressions;
using System.Text;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    /// <summary>
    /// A data format introduced in Extensible Messaging and Presence Protocol (XMPP) to address unique objects that are 
    /// split into three parts: a domain, node, and a resource.
    /// </summary>
    [Serializable]
    public class Jid
    {

        /// <summary>
        /// The empty JID.
        /// </summary>
        public static readonly Jid Empty = new Jid();

        /// <summary>
        /// Parts start empty rather than null so ToString and FullNodeName can compare against
        /// string.Empty.
        /// </summary>
        private string _node = string.Empty;
        private string _domain = string.Empty;
        private string _resource = string.Empty;

        /// <summary>
        /// Prevents a default instance of the <see cref="Jid"/> class from being created.
        /// </summary>
        protected Jid() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Jid"/> class.
        /// </summary>
        /// <param name="domainName">Name of the domain.</param>
        public Jid(string domainName)
        {
            this.Domain = domainName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Jid"/> class.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="domainName">Name of the domain.</param>
        public Jid(string node, string domainName)
        {
            this.Node = node;
            this.Domain = domainName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Jid"/> class.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="domainName">Name of the domain.</param>
        /// <param name="resource">The resource.</param>
        public Jid(string node, string domainName, string resource)
        {
            this.Node = node;
            this.Domain = domainName;
            this.Resource = resource;
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Hashes the string ignoring case, matching the case-insensitive comparison in Equals.
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(ToString());
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="jid1">The jid1.</param>
        /// <param name="jid2">The jid2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator ==(Jid jid1, Jid jid2)
        {
            // object.Equals handles the null cases and then calls the overridden Equals; two nulls
            // compare equal.
            return object.Equals(jid1, jid2);
        }

        /// <summary>
        /// Performs an implicit conversion from <see cref="Jid"/> to <see cref="System.String"/>.
        /// </summary>
        /// <param name="jid">The JID.</param>
        /// <returns>
        /// The result of the conversion.
        /// </returns>
        public static implicit operator string(Jid jid)
        {
            // Throws NullReferenceException for a null Jid.
            return jid.ToString();
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="System.String"/> to <see cref="Jid"/>.
        /// </summary>
        /// <param name="stringJid">The string JID.</param>
        /// <returns>
        /// The result of the conversion.
        /// </returns>
        public static explicit operator Jid(string stringJid)
        {
            // Throws JidMalformedException on bad input and ArgumentNullException on null; an
            // empty string gives Jid.Empty.
            return Parse(stringJid);
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="jid1">The jid1.</param>
        /// <param name="jid2">The jid2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator !=(Jid jid1, Jid jid2)
        {
            return !(jid1 == jid2);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/>, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        /// 	<c>True</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (!(obj is Jid))
                return false;

            // Compares the full string form, ignoring case; for example User@Host/Res equals
            // user@host/res.
            if (string.Compare(this.ToString(), obj.ToString(), true) == 0)
                return true;

            return false;

        }

        /// <summary>
        /// Determines whether the specified JID1 is equal to JID2.
        /// </summary>
        /// <param name="jid1">The JID1.</param>
        /// <param name="jid2">The JID2.</param>
        /// <param name="ignoryResource">if set to <c>true</c> the resource will be ignoried.</param>
        /// <returns>
        /// 	<c>True</c> if the specified <see cref="Jid"/> instances are equal; otherwise, <c>false</c>.
        /// </returns>
        public static bool Equals(Jid jid1, Jid jid2, bool ignoryResource)
        {
            // Uses the overloaded ==, which goes through object.Equals and does not recurse.
            if (jid1 == null && jid2 == null)
                return true;
            if (jid1 != null && jid2 != null)
            {
                // Without the resource, a@b/x and a@b/y compare equal.
                if (ignoryResource)
                    return string.Compare(jid1.FullNodeName, jid2.FullNodeName, true) == 0;
                else
                    return jid1 == jid2;
            }
            return false;
        }

        /// <summary>
        /// Gets or sets the node.
        /// </summary>
        /// <value>The node.</value>
        public string Node
        {
            get { return this._node; }
            // Null is stored as empty; invalid characters throw.
            set { this._node = ValidateNode(value); }
        }

        /// <summary>
        /// Gets or sets the name of the domain.
        /// </summary>
        /// <value>The name of the domain.</value>
        public string Domain
        {
            get { return this._domain; }
            // The domain is required; null or empty throws.
            set { this._domain = ValidateDomain(value); }
        }

        /// <summary>
        /// Gets or sets the resource.
        /// </summary>
        /// <value>The resource.</value>
        public string Resource
        {
            get { return this._resource; }
            set { this._resource = ValidateResource(value); }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            StringBuilder buf = new StringBuilder(255);
            // The separators are added only for present parts, so a domain-only Jid prints as just
            // the domain.
            if (Node != string.Empty)
            {
                buf.Append(Node);
                buf.Append('@');
            }
            buf.Append(Domain);
            if (Resource != string.Empty)
            {
                buf.Append('/');
                buf.Append(Resource);
            }
            return buf.ToString();
        }

        /// <summary>
        /// Gets the node name with the domain, without the resource.
        /// </summary>
        /// <value>The full name of the node.</value>
        public string FullNodeName
        {
            get
            {
                StringBuilder buf = new StringBuilder(255);
                if (Node != string.Empty)
                {
                    buf.Append(Node);
                    buf.Append('@');
                }
                buf.Append(Domain);
                return buf.ToString();
            }
        }

        /// <summary>
        /// Parses the specified jidString.
        /// </summary>
        /// <param name="jidString">The jidString.</param>
        /// <returns>An instance of Jid.</returns>
        public static Jid Parse(string jidString)
        {
            return ParseJid(jidString, false);
        }

        /// <summary>
        /// Trys the parse the specified jidString.
        /// </summary>
        /// <param name="jidString">The jidString.</param>
        /// <param name="jid">The jid.</param>
        /// <returns>True if the parsing as successful.</returns>
        public static bool TryParse(string jidString, out Jid jid)
        {
            jid = ParseJid(jidString, true);
            return jid != null;
        }

        /// <summary>
        /// With the flag set, malformed input returns null instead of throwing, but null input
        /// still throws.
        /// </summary>
        internal static Jid ParseJid(string jidString, bool suppressThrowsDueSecurityReasons)
        {
            if (jidString == null)
                throw new ArgumentNullException("jidString");

            // Returns the shared Empty instance, not a new one.
            if (jidString == string.Empty)
                return Empty;

            // The node group is optional, the domain allows only ASCII letters, digits, dot and
            // hyphen, and anything after the first slash is the resource.
            Match m = Regex.Match(jidString, @"^(?<jid>((?<node>([\u0021\u0023-\u0025\u0028-\u002E\u0030-\u0039\u0028-\u002E\u0030-\u0039\u003B\u003D\u003F\u0041-\u007E\u0080-\uD7FF\uE000-\uFFFD]+))@)?(?<domain>([a-zA-Z0-9\x2E\x2D])+)(\x2F(?<resource>([\u0020-\uD7FF]|[\uE000-\uFFFD])*))?)$", RegexOptions.Compiled);
            if (m.Success)
            {
                // Absent groups yield empty strings, which the constructor's validators accept for
                // node and resource.
                return new Jid(m.Groups["node"].Value, m.Groups["domain"].Value, m.Groups["resource"].Value);
            }

            if (suppressThrowsDueSecurityReasons) return null;

            throw new JidMalformedException(jidString);
        }

        /// <summary>
        /// Validates the node.
        /// </summary>
        /// <param name="node">The node.</param>
        public static string ValidateNode(string node)
        {
            if (node == null)
                node = string.Empty;
            // An empty node means no node@ prefix, and it is always allowed.
            if (node == string.Empty)
                return node;

            Match m = Regex.Match(node, @"^(?<node>([\u0021\u0023-\u0025\u0028-\u002E\u0030-\u0039\u0028-\u002E\u0030-\u0039\u003B\u003D\u003F\u0041-\u007E\u0080-\uD7FF\uE000-\uFFFD]+))$", RegexOptions.Compiled);
            if (m.Success)
                return node;

            throw new JidMalformedException("Invalid Jid Node: {0}.", node);
        }

        /// <summary>
        /// Validates the domain.
        /// </summary>
        /// <param name="domain">The domain.</param>
        public static string ValidateDomain(string domain)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");
            // An empty domain raises ArgumentNullException with the message passed as the
            // parameter name.
            if (domain == string.Empty)
                throw new ArgumentNullException("Domain is required.");

            Match m = Regex.Match(domain, @"^(?<domain>([a-zA-Z0-9\x2E\x2D])+)$", RegexOptions.Compiled);
            if (m.Success)
                return domain;

            throw new JidMalformedException("Invalid Jid Domain: {0}.", domain);
        }

        /// <summary>
        /// Validates the resource.
        /// </summary>
        /// <param name="resource">The resource.</param>
        public static string ValidateResource(string resource)
        {
            if (resource == null)
                resource = string.Empty;
            if (resource == string.Empty)
                return resource;

            // Characters outside the allowed ranges, such as control characters below space, are
            // rejected.
            Match m = Regex.Match(resource, @"^(?<resource>([\u0020-\uD7FF]|[\uE000-\uFFFD])*)$", RegexOptions.Compiled);
            if (m.Success)
                return resource;

            throw new JidMalformedException("Invalid Jid Resource: {0}.", resource);
        }

        /// <summary>
        /// Removes the resource from this JID.
        /// </summary>
        /// <returns>The JID with out the resorece.</returns>
        public Jid RemoveResource()
        {
            // Rebuilds through Parse on node@domain, returning a new Jid and leaving this one
            // unchanged.
            return (Jid)this.FullNodeName;
        }
    }
}
