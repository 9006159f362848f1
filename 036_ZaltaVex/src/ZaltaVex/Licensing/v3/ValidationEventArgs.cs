/*
 * Carries one validation event to handlers: the license, session and record involved. It also
 * carries a Handled flag that any handler can set and later readers can check.
 */
using System;
using System.Drawing.Imaging;
using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Formatters.Binary;

using System.Xml.Serialization;
using System.ComponentModel;


using ZaltaVex.Licensing.v3;
using ZaltaVex.Licensing.v3.Cloud;

using System.IO.Compression;
using System.Windows.Forms;


namespace ZaltaVex.Licensing.v3
{
	#region Events
	
	internal class ValidationEventArgs : EventArgs
	{
		SecureLicense _license;
		LicenseSession _context;
		ValidationRecord _validationRecord;
		/// <summary>
		/// Starts false. This class only stores the flag and never acts on it.
		/// </summary>
		bool _handled = false;

		public ValidationEventArgs(SecureLicense license, LicenseSession context, ValidationRecord validationRecord)
		{
			this._context = context;
			this._license = license;
			this._validationRecord = validationRecord;
		}
		
		/// <summary>
		/// With this constructor, License and Record stay null, so handlers must check them before
		/// use.
		/// </summary>
		public ValidationEventArgs(LicenseSession context)
		{
			this._context = context;
		}

		public SecureLicense License
		{
			get { return this._license; }
		}
		
		public LicenseSession Context
		{
			get { return this._context; }
		}
		
		public ValidationRecord Record
		{
			get { return this._validationRecord; }
		}

		public bool Handled
		{
			get { return this._handled; }
			set { this._handled = value; }
		}
	}
	
	#endregion	
}
