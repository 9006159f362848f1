/*
 * Validates the product licence through the component-model LicenseManager, with the provider
 * named in the class attribute, and builds a message for the user. CheckLicense(out message)
 * catches a refused licence, traces it and reports the expired text with false; a trial licence
 * returns true with the time remaining, and a full licence returns true with an empty message. The
 * parameterless overload lets any exception from Validate reach its caller.
 */
using System;
using System.ComponentModel;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.Activities.v4
{
	[LicenseProvider( typeof( SecureLicenseManager ) )]
	public class VLicense
	{
		public bool CheckLicense( out string message )
		{
			SecureLicense license = null;
			// A refused licence throws; it is the expired case below.
			try { license = LicenseManager.Validate( typeof( VLicense ), this ) as SecureLicense; }
			catch ( Exception e ) { Helper.TraceProvider.WriteTrace( e.Message ); }

			bool result = false;

			if ( license == null )
			{
				message = string.Format( ExpiredMessage, ProductName );
			}
			else
			{
				if ( license.IsTrial )
				{
					var timeRemaining = license.GetFirstTimeLimit().RemainingTime;
					// Whole days are shown when Days is not zero, otherwise hours: 2 days 5 hours
					// gives "2 days", while 0 days 7 hours gives "7 hours".
					string timeValue = ( timeRemaining.Days != 0 ) ? string.Format( "{0} days", timeRemaining.Days ) : string.Format( "{0} hours", timeRemaining.Hours );

					message = string.Format( TrialMessage, ProductName, timeValue );

					result = true;
				}
				else
				{
					result = true;

					message = string.Empty;
				}
			}

			return result;
		}

		public bool CheckLicense()
		{
			SecureLicense license = LicenseManager.Validate( typeof( VLicense ), this ) as SecureLicense;

			bool result = ( license != null );

			return result;
		}


		private readonly string ProductName = "Prirador Workflow Activites Kit";
		private readonly string AttentionIcoPath = "~/_layouts/15/images/Prirador.SharePoint.Activities.v4/attention.gif";
		private readonly string TrialMessage = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
		private readonly string ExpiredMessage = "Your License of {0} is expired. Please visit http://www.vendor.example  for product support and purchasing information.";
	}
}
