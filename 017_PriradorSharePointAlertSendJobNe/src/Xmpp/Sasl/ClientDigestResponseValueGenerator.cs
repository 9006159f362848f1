using System;
using System.Security.Cryptography;
using System.Text;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
{
    /// <summary>
    /// Calculates a digest-response for SASL auth for client.
    /// </summary>
    public class ClientDigestResponseValueGenerator
    {
        /// <summary>
        /// The authenticate string.
        /// </summary>
        public const string AuthenticateName = "AUTHENTICATE";

        /// <summary>
        /// The auth qop value.
        /// </summary>
        public const string QopAuthValue = "auth";

        /// <summary>
        /// The zero32.
        /// </summary>
        public const string Zero32 = "00000000000000000000000000000000";

        /// <summary>
        /// All inputs are plain strings with no validation; a null is appended as empty, except
        /// Qop, which throws in Generate.
        /// </summary>
        private string _username;
        private string _realm;
        private string _password;
        private string _nonce;
        private string _cnonce;
        private string _authzid;
        private string _digestUri;
        private string _qop;
        private string _nc;

        /// <summary>
        /// When set, A2 begins with ":" instead of "AUTHENTICATE:".
        /// </summary>
        private bool skipWriteAuthenticateName = false;
        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>The username.</value>
        public string UserName
        {
            get { return _username; }
            set { _username = value; }
        }

        /// <summary>
        /// Gets or sets the realm.
        /// </summary>
        /// <value>The realm.</value>
        public string Realm
        {
            get { return _realm; }
            set { _realm = value; }
        }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Gets or sets the nonce.
        /// </summary>
        /// <value>The nonce.</value>
        public string Nonce
        {
            get { return _nonce; }
            set { _nonce = value; }
        }

        /// <summary>
        /// Gets or sets the C nonce.
        /// </summary>
        /// <value>The C nonce.</value>
        public string CNonce
        {
            get { return _cnonce; }
            set { _cnonce = value; }
        }

        /// <summary>
        /// Gets or sets the authzid.
        /// </summary>
        /// <value>The authzid.</value>
        public string AuthzId
        {
            get { return _authzid; }
            set { _authzid = value; }
        }

        /// <summary>
        /// Gets or sets the digest URI.
        /// </summary>
        /// <value>The digest URI.</value>
        public string DigestUri
        {
            get { return _digestUri; }
            set { _digestUri = value; }
        }

        /// <summary>
        /// Gets or sets the qop.
        /// </summary>
        /// <value>The qop.</value>
        public string Qop
        {
            get { return _qop; }
            set { _qop = value; }
        }

        /// <summary>
        /// Gets or sets the nc.
        /// </summary>
        /// <value>The nc.</value>
        public string Nc
        {
            get { return _nc; }
            set { _nc = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [skip write authenticate name].
        /// </summary>
        /// <value><c>true</c> if [skip write authenticate name]; otherwise, <c>false</c>.</value>
        public bool SkipWriteAuthenticateName
        {
            get { return skipWriteAuthenticateName; }
            set { skipWriteAuthenticateName = value; }
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ClientDigestResponseValueGenerator"/> class.
        /// </summary>
        public ClientDigestResponseValueGenerator() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientDigestResponseValueGenerator"/> class.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="realm">The realm.</param>
        /// <param name="password">The user password.</param>
        /// <param name="nonce">The nonce.</param>
        /// <param name="cnonce">The cnonce.</param>
        /// <param name="authzid">The authzid.</param>
        /// <param name="digestUri">The server digest URI.</param>
        /// <param name="qop">The qop.</param>
        /// <param name="nc">The nc.</param>
        public ClientDigestResponseValueGenerator(string username, string realm, string password, string nonce,
            string cnonce, string authzid, string digestUri, string qop, string nc)
        {
            this.UserName = username;
            this.Realm = realm;
            this.Password = password;
            this.Nonce = nonce;
            this.CNonce = cnonce;
            this.AuthzId = authzid;
            this.DigestUri = digestUri;
            this.Qop = qop;
            this.Nc = nc;
        }

        private string AppendBytes(byte[] hexBytes)
        {
            // Two hex characters per byte; 16 MD5 bytes give 32 characters.
            StringBuilder strbuild = new StringBuilder(hexBytes.Length * 2 + 1);
            foreach (byte b in hexBytes)
                strbuild.Append(b.ToString("x2"));

            return strbuild.ToString();
        }


        /// <summary>
        /// Generates this instance.
        /// </summary>
        /// <returns>The digest-response value.</returns>
        public string Generate()
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            byte[] X, Y, A1, A2, KD, resp;
            string X_string, A1_string, A2_string, hashA1, hashA2, endKD;

            //CALCULATE RESPONSE
            //---------------------------X=UserName+":"+Realm+":"+Password------------------------------------

            StringBuilder prbaseb = new StringBuilder();
            prbaseb.Append(UserName);
            prbaseb.Append(":");
            prbaseb.Append(Realm);
            prbaseb.Append(":");
            prbaseb.Append(Password);
            X_string = prbaseb.ToString();
            // The user:realm:password string is UTF-8 encoded before hashing.
            X = System.Text.Encoding.UTF8.GetBytes(X_string);
            Y = md5.ComputeHash(X);
            //--------------------Считаем Y=(H)X--------------------------------------------------------------

            //--------------------А1=Y+":"+Nonce+":"+CNonce+":"+AuthzId---------------------------------------
            prbaseb.Length = 0;
            prbaseb.Append(":");
            prbaseb.Append(Nonce);
            prbaseb.Append(":");
            prbaseb.Append(CNonce);
            // The authzid segment is added only when it is set.
            if (!string.IsNullOrEmpty(AuthzId))
            {
                prbaseb.Append(":");
                prbaseb.Append(AuthzId);
            }

            A1_string = prbaseb.ToString();
            // ASCII encoding turns non-ASCII characters in nonces or authzid into '?'.
            byte[] A1_stringbase = Encoding.ASCII.GetBytes(A1_string);

            // A1 is the raw 16-byte MD5 of X followed by the ASCII text, not its hex form.
            byte[] A1_oldb = new byte[Y.Length + A1_stringbase.Length];
            Array.Copy(Y, 0, A1_oldb, 0, Y.Length);
            Array.Copy(A1_stringbase, 0, A1_oldb, Y.Length, A1_stringbase.Length);

            A1 = md5.ComputeHash(A1_oldb);
            //--------------------------------------------------------------------------------------

            //--------------------А2=AUTHENTICATE:DIGEST-URI-----------------------------------------
            prbaseb.Length = 0;

            if (!SkipWriteAuthenticateName)
                prbaseb.Append(AuthenticateName);
            prbaseb.Append(":");
            prbaseb.Append(DigestUri);

            // Any qop other than auth appends a colon and 32 zeros to A2; Qop must not be null
            // here.
            if (Qop.CompareTo(QopAuthValue) != 0)
            {
                prbaseb.Append(":");
                prbaseb.Append(Zero32);
            }

            A2_string = prbaseb.ToString();
            A2 = Encoding.ASCII.GetBytes(A2_string);
            A2 = md5.ComputeHash(A2);
            //--------------------------------------------------------------------------------------

            //--------------------HA1=H(A1),HA2=H(A2)-----------------------------------------
            hashA1 = AppendBytes(A1).ToLower();
            hashA2 = AppendBytes(A2).ToLower();
            //--------------------------------------------------------------------------------------

            //--------------------KD=HA1+":"+Nonce+":"+Nc+":"+CNonce+":"+Qop+":"+HA2--------------------
            prbaseb.Length = 0;
            prbaseb.Append(hashA1);
            prbaseb.Append(":");
            prbaseb.Append(Nonce);
            prbaseb.Append(":");
            prbaseb.Append(Nc);
            prbaseb.Append(":");
            prbaseb.Append(CNonce);
            prbaseb.Append(":");
            prbaseb.Append(Qop);
            prbaseb.Append(":");
            prbaseb.Append(hashA2);
            // Field order is HA1, nonce, nc, cnonce, qop, HA2; changing the order changes the
            // response.
            endKD = prbaseb.ToString();
            //--------------------------------------------------------------------------------------
            //--------------------Response=H(KD)-----------------------------------------------
            KD = System.Text.Encoding.ASCII.GetBytes(endKD);
            resp = md5.ComputeHash(KD);
            //--------------------------------------------------------------------------------------
            //--------------------Получаем строку----------------------------------------------

            return AppendBytes(resp).ToLower();

        }
    }
}
