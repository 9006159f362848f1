/*
 * Defines three connection-setting holders: one with a server name, one with an Exchange server
 * URL and version, and one with a SharePoint site URL and authentication type. Each holder pairs a
 * user name and password with one boolean flag. All members are plain get/set pairs with no
 * validation, so any combination of flag and credentials can be stored together.
 */
using System.Globalization;
using System.Web;


namespace Prirador.SharePoint.Calendar.Spfx{
	/// <summary>
	/// Base class of MsSqlQueryData, so these lower-case property names become that type's names
	/// too.
	/// </summary>
	public class Credentials
	{
		bool _useTrustedConnection;
		string _serverName;
		string _userName;
		string _password;

		public bool useTrustedConnection
		{
			get
			{
				 return _useTrustedConnection; 
			}
			
			set
			{ 
				_useTrustedConnection = value ; 
			}
		}
		public string serverName
		{
			get
			{ 
				 return _serverName; 
			}
			
			set
			{ 
				_serverName = value ; 
			}
		}
		public string userName
		{
			get
			{ 
				 return _userName; 
			}
			
			set
			{ 
				_userName = value ; 
			}
		}
		public string password
		{
			get
			{
				 return _password; 
			}
			
			set
			{ 
				_password = value ; 
			}
		}

	} 
/// <summary>
/// Base class of ExchangeQueryData. serverUrl and version are kept as free-form strings and are
/// never parsed here.
/// </summary>
public class ExchangeCredentials
	{
		bool _winAuthProperty;
		string _serverUrl;
		string _version;
		string _userName;
		string _password;

		public bool winAuthProperty
        {
			get { return _winAuthProperty; }
			set { _winAuthProperty = value; }
		}

		public string serverUrl
        {
			get { return _serverUrl; }
			set { _serverUrl = value; }
		}

		public string version
		{
			get { return _version; }
			set { _version = value; }
		}

		public string userName
        {
			get { return _userName; }
			set { _userName = value; }
		}

		public string password
        {
			get { return _password; }
			set { _password = value; }
		}

	}

	/// <summary>
	/// Base class of SPWebServiceQueryData. authenticationType is an unrestricted string rather
	/// than an enum, so any text is accepted.
	/// </summary>
	public class SPWebServiceCredentials
    {
		bool _trustedConnection;
		string _authenticationType;
		string _siteUrl;
		string _userName;
		string _password;

		public bool trustedConnection
        {
			get { return _trustedConnection; }
			set { _trustedConnection = value; }
		}

		public string authenticationType
        {
			get { return _authenticationType; }
			set { _authenticationType = value; }
		}

		public string siteUrl
        {
			get { return _siteUrl; }
			set { _siteUrl = value; }
		}

		public string userName
        {
			get { return _userName; }
			set { _userName = value; }
		}

		public string password
        {
			get { return _password; }
			set { _password = value; }
		}

	}
}
