/*
 * Computes the client response value for the SASL digest exchange using MD5. Callers fill the
 * string inputs through the constructor or the properties and then call Generate. Generate hashes
 * user, realm and password, folds in nonce, client nonce and the optional authorization id, then
 * hashes the AUTHENTICATE:digest-uri string. It combines both digests with nonce count and qop
 * into a 32-character lowercase hex result.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.Sasl {

  public class ClientDigestResponseValueGenerator {

    public const string AuthenticateName = "AUTHENTICATE";
    public const string QopAuthValue = "auth";
    public const string Zero32 = "00000000000000000000000000000000";

    public ClientDigestResponseValueGenerator() { }

    public ClientDigestResponseValueGenerator(string userName, string realm, string password,
      string nonce, string cNonce, string authzId, string digestUri, string qop, string nc) {

      UserName = userName;
      Realm = realm;
      Password = password;
      Nonce = nonce;
      CNonce = cNonce;
      AuthzId = authzId;
      DigestUri = digestUri;
      Qop = qop;
      Nc = nc;
    }

    private string userName;
    public string UserName {
      get { return userName; }
      set { userName = value; }
    }

    private string realm;
    public string Realm {
      get { return realm; }
      set { realm = value; }
    }

    private string password;
    public string Password {
      get { return password; }
      set { password = value; }
    }

    private string nonce;
    public string Nonce {
      get { return nonce; }
      set { nonce = value; }
    }

    private string cNonce;
    public string CNonce {
      get { return cNonce; }
      set { cNonce = value; }
    }

    private string authzId;
    public string AuthzId {
      get { return authzId; }
      set { authzId = value; }
    }

    private string digestUri;
    public string DigestUri {
      get { return digestUri; }
      set { digestUri = value; }
    }

    private string qop;
    public string Qop {
      get { return qop; }
      set { qop = value; }
    }

    private string nc;
    public string Nc {
      get { return nc; }
      set { nc = value; }
    }

    /// <summary>
    /// When true, A2 begins with ':' alone, so it reads ':xmpp/host' instead of
    /// 'AUTHENTICATE:xmpp/host'.
    /// </summary>
    private bool skipWriteAuthenticateName;
    public bool SkipWriteAuthenticateName {
      get { return skipWriteAuthenticateName; }
      set { skipWriteAuthenticateName = value; }
    }

    /// <summary>
    /// Each byte becomes two lowercase hex digits, so a 16-byte MD5 digest gives 32 characters.
    /// </summary>
    private string ByteArrayToHexString(byte[] data) {
      var ret = new StringBuilder(data.Length * 2 + 1);
      foreach (byte b in data) {
        ret.Append(b.ToString("x2"));
      }

      return ret.ToString();
    }

    /// <summary>
    /// Qop must be set, because a null value throws at the CompareTo call. Only the first hash uses
    /// UTF-8. Nonce, CNonce, AuthzId and the later strings are encoded as ASCII, so any non-ASCII
    /// character in them becomes '?'.
    /// </summary>
    public string Generate() {
      var md5 = new MD5CryptoServiceProvider();
      byte[] data, data2, hh;
      string sYsTemStr, sData2, a1, response, ha1, ha2;
      var sb = new StringBuilder();

      /*
        Where "username-value" and "realm-value" are equal to the value of the
        "username" and "realm" directives in the body of the response,
        "passwd" is the shared secret (the password in unencoded octets)
        shared by the client and server, and authzid-value is the value of the
        "authzid" directive in the body of the response.
      */
      sb.Append(UserName);
      sb.Append(":");
      sb.Append(Realm);
      sb.Append(":");
      sb.Append(Password);
      // This digest stays as 16 raw bytes; the next step appends text to these bytes, not to their
      // hex form.
      data = md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));

      sb.Length = 0;
      sb.Append(":");
      sb.Append(Nonce);
      sb.Append(":");
      sb.Append(CNonce);
      // The authzid part is added only when it is set, so an empty value gives ':nonce:cnonce'
      // with no trailing colon.
      if (!string.IsNullOrEmpty(AuthzId)) {
        sb.Append(":");
        sb.Append(AuthzId);
      }

      sYsTemStr = sb.ToString();

      // Joins the raw digest and the ASCII suffix into one buffer. For example, 16 bytes plus
      // ':abc:xyz' (8 bytes) make 24 bytes, which are hashed into HA1.
      var data2Ary = Encoding.ASCII.GetBytes(sYsTemStr);
      var datata2 = new byte[data.Length + data2Ary.Length];
      Array.Copy(data, 0, datata2, 0, data.Length);
      Array.Copy(data2Ary, 0, datata2, data.Length, data2Ary.Length);

      data = md5.ComputeHash(datata2);
      sb.Length = 0;

      if (!SkipWriteAuthenticateName) {
        sb.Append(AuthenticateName);
      }

      sb.Append(":");
      sb.Append(DigestUri);

      // Any qop other than 'auth' adds the zero suffix to A2.
      if (Qop.CompareTo(QopAuthValue) != 0) { // auth-int and auth-conf
        //  if qop is "auth-int" or "auth-conf" then
        //  A2       = "AUTHENTICATE:" digest-uri-value ":"
        //              "00000000000000000000000000000000"
        sb.Append(":");
        sb.Append(Zero32);
      }

      sData2 = sb.ToString();

      data2 = Encoding.ASCII.GetBytes(sData2);
      data2 = md5.ComputeHash(data2);

      // Both digests are turned into lowercase hex before they enter the final string.
      ha1 = ByteArrayToHexString(data).ToLower();
      ha2 = ByteArrayToHexString(data2).ToLower();

      // a1 receives the final string 'HA1:nonce:nc:cnonce:qop:HA2', for example '<32
      // hex>:abc:00000001:xyz:auth:<32 hex>'.
      sb.Length = 0;
      sb.Append(ha1);
      sb.Append(":");
      sb.Append(Nonce);
      sb.Append(":");
      sb.Append(Nc);
      sb.Append(":");
      sb.Append(CNonce);
      sb.Append(":");
      sb.Append(Qop);
      sb.Append(":");
      sb.Append(ha2);
      a1 = sb.ToString();

      // The MD5 of that string, in hex, is the returned response value.
      hh = md5.ComputeHash(Encoding.ASCII.GetBytes(a1));
      response = ByteArrayToHexString(hh).ToLower();
      return response;
    }
  }
}
