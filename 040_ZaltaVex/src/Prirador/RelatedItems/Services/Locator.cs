/*
 * Creates the shared logger, serializer and list service on first use and keeps them in static
 * fields. It also validates the product license each time License is read.
 */
using System;
using System.ComponentModel;
using ZaltaVex.Licensing.v3;
using Prirador.Licensing.Helpers;

namespace Prirador.RelatedItems.Services
{
	internal static class Locator
	{
		private static ILogger _logger;
		private static ISerializer _serializer;
		private static IListService _listService;
		private static VLicense _license;

		internal static ILogger Logger
		{
			get { return _logger ?? (_logger = new SharepointLogger()); }
		}

		internal static ISerializer Serializer
		{
			get { return _serializer ?? (_serializer = new JsonSerializer()); }
		}

		internal static IListService ListService
		{
			get { return _listService ?? (_listService = new ListService()); }
		}

		internal static SecureLicense License
		{
			get
			{
				// The VLicense instance is created once and reused, but LicenseManager.Validate
				// runs on every read. If validation throws, the message goes to the licensing
				// trace and null is returned. Null is also returned when the result is not a
				// SecureLicense.
				_license = _license ?? new VLicense();
				SecureLicense license = null;
				try
				{
					license = LicenseManager.Validate(typeof(VLicense), _license) as SecureLicense;
				}
				catch (Exception ex)
				{
					PriradorTraceProvider.WriteLicensingTrace(ex.Message);
				}
				return license;
			}
		}
	}
}
