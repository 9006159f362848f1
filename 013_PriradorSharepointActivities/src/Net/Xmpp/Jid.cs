/*
 * Represents an XMPP address as node, domain and resource parts, and checks each part with its own
 * regular expression when it is assigned. Parse and TryParse both go through ParseCore, which
 * splits a whole string with one pattern and then builds the instance through the three-argument
 * constructor, so the property setters validate every part a second time. Equality and hashing
 * both work on the ToString form, compared without regard to case, and JidCollection relies on
 * this for lookup and removal.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Prirador.Sharepoint.Activities.Net.Xmpp {

  [Serializable]
  public class Jid {

    /// <summary>
    /// Built through the protected constructor, so its domain stays empty, a value the Domain
    /// setter would reject. ParseCore returns this same object for an empty input.
    /// </summary>
    public static readonly Jid Empty = new Jid();

    /// <summary>
    /// Fields start empty rather than null, and the Node and Resource setters turn null into empty,
    /// so the string.Empty checks in ToString and FullNodeName never meet null.
    /// </summary>
    private string _node = string.Empty;
    private string _domain = string.Empty;
    private string _resource = string.Empty;

    protected Jid() { }

    public Jid(string domain) {
      Domain = domain;
    }

    public Jid(string node, string domain) {
      Node = node;
      Domain = domain;
    }

    public Jid(string node, string domain, string resource) {
      Node = node;
      Domain = domain;
      Resource = resource;
    }

    public override int GetHashCode() {
      return StringComparer.CurrentCultureIgnoreCase.GetHashCode(ToString());
    }

    /// <summary>
    /// Delegates to object.Equals, which returns true for two nulls and false for one null, and
    /// otherwise calls the instance Equals below.
    /// </summary>
    public static bool operator ==(Jid jid1, Jid jid2) {
      return Equals(jid1, jid2);
    }

    public static implicit operator string(Jid jid) {
      return jid.ToString();
    }

    /// <summary>
    /// Goes through Parse, so a malformed string throws JidMalformedException and an empty one
    /// yields Empty.
    /// </summary>
    public static explicit operator Jid(string stringJid) {
      return Parse(stringJid);
    }

    public static bool operator !=(Jid jid1, Jid jid2) {
      return !(jid1 == jid2);
    }

    public override bool Equals(object obj) {
      if (obj == null) {
        return false;
      } else if (!(obj is Jid)) {
        return false;
      } else if (string.Compare(ToString(), obj.ToString(), true) == 0) {
        return true;
      }

      return false;
    }

    public static bool Equals(Jid jid1, Jid jid2, bool ignoryResource) {
      if (jid1 == null && jid2 == null) {
        return true;
      } else if (jid1 != null && jid2 != null) {
        if (ignoryResource) {
          return string.Compare(jid1.FullNodeName, jid2.FullNodeName, true) == 0;
        }

        return jid1 == jid2;
      }

      return false;
    }

    public string Node {
      get { return _node; }
      set { _node = ValidateNode(value); }
    }

    public string Domain {
      get { return _domain; }
      set { _domain = ValidateDomain(value); }
    }

    public string Resource {
      get { return _resource; }
      set { _resource = ValidateResource(value); }
    }

    /// <summary>
    /// Builds node@domain/resource, leaving out '@' when the node is empty and '/' when the
    /// resource is empty. For example, node '', domain 'b.org' and resource 'r' give 'b.org/r'.
    /// </summary>
    public override string ToString() {
      var result = new StringBuilder(255);

      if (Node != string.Empty) {
        result.Append(Node);
        result.Append('@');
      }

      result.Append(Domain);

      if (Resource != string.Empty) {
        result.Append('/');
        result.Append(Resource);
      }

      return result.ToString();
    }

    /// <summary>
    /// Same as ToString without the resource part. RemoveResource parses this back into a new Jid.
    /// </summary>
    public string FullNodeName {
      get {
        var result = new StringBuilder(255);

        if (Node != string.Empty) {
          result.Append(Node);
          result.Append('@');
        }

        result.Append(Domain);
        return result.ToString();
      }
    }

    public static Jid Parse(string jidString) {
      return ParseCore(jidString, false);
    }

    public static bool TryParse(string jidString, out Jid jid) {
      jid = ParseCore(jidString, true);
      return jid != null;
    }

    /// <summary>
    /// A null input throws even through TryParse. An empty string returns Empty before trimming,
    /// while a string of spaces trims to empty and then fails the match, because the domain group
    /// needs at least one character.
    /// </summary>
    internal static Jid ParseCore(string jidString, bool tryParse) {
      if (jidString == null) {
        throw new ArgumentNullException("jidString");
      } else if (jidString == string.Empty) {
        return Empty;
      }

      jidString = jidString.Trim();
      Match m = Regex.Match(jidString,
          "^(?<jid>((?<node>([\\u0021\\u0023-\\u0025\\u0028-\\u002E\\u0030-\\u0039\\u0028-\\u002E\\u0030-\\u0039\\u003B\\u003D\\u003F\\u0041-\\u007E\\u0080-\\uD7FF\\uE000-\\uFFFD]+))@)?(?<domain>([a-zA-Z0-9\\x2E\\x2D])+)(\\x2F(?<resource>([\\u0020-\\uD7FF]|[\\uE000-\\uFFFD])*))?)$",
          RegexOptions.Compiled);
      // Groups that did not match come back as empty strings, which the Node and Resource setters
      // accept.
      if (m.Success) {
        return new Jid(
            m.Groups["node"].Value,
            m.Groups["domain"].Value,
            m.Groups["resource"].Value);
      } else if (!tryParse) {
        throw new JidMalformedException(jidString);
      }

      return null;
    }

    /// <summary>
    /// Null and empty both mean no node and return empty. Any other value must consist wholly of
    /// the node characters used in ParseCore.
    /// </summary>
    public static string ValidateNode(string node) {
      if (node == null) {
        node = string.Empty;
      }

      if (node == string.Empty) {
        return node;
      }

      Match m = Regex.Match(node,
          "^(?<node>([\\u0021\\u0023-\\u0025\\u0028-\\u002E\\u0030-\\u0039\\u0028-\\u002E\\u0030-\\u0039\\u003B\\u003D\\u003F\\u0041-\\u007E\\u0080-\\uD7FF\\uE000-\\uFFFD]+))$",
          RegexOptions.Compiled);
      if (m.Success) {
        return node;
      }

      throw new JidMalformedException("Invalid Jid Node: {0}.", node);
    }

    /// <summary>
    /// The domain is required: null or empty throws ArgumentNullException, and anything outside
    /// letters, digits, '.' and '-' throws JidMalformedException.
    /// </summary>
    public static string ValidateDomain(string domain) {
      if (domain == null) {
        throw new ArgumentNullException("domain");
      } else if (domain == string.Empty) {
        throw new ArgumentNullException("Domain is required.");
      }

      Match m = Regex.Match(domain, "^(?<domain>([a-zA-Z0-9\\x2E\\x2D])+)$",
          RegexOptions.Compiled);
      if (m.Success) {
        return domain;
      }

      throw new JidMalformedException("Invalid Jid Domain: {0}.", domain);
    }

    /// <summary>
    /// Null becomes empty. Otherwise every character must fall in the ranges ParseCore accepts
    /// after '/', which include the space.
    /// </summary>
    public static string
    ValidateResource(string resource) {
      if (resource == null) {
        resource = string.Empty;
      }

      if (resource == string.Empty) {
        return resource;
      }

      Match m = Regex.Match(resource, "^(?<resource>([\\u0020-\\uD7FF]|[\\uE000-\\uFFFD])*)$",
          RegexOptions.Compiled);
      if (m.Success) {
        return resource;
      }

      throw new JidMalformedException("Invalid Jid Resource: {0}.", resource);
    }

    /// <summary>
    /// Round-trips through a string and returns a new instance. For Empty, the empty FullNodeName
    /// parses back to Empty itself.
    /// </summary>
    public Jid RemoveResource() {
      return (Jid) FullNodeName;
    }
  }
}
