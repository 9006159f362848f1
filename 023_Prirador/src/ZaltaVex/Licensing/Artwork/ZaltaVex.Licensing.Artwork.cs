/*
 * Declares shared types: an on/off mode, a three-stage load state, a contract for opening URIs and
 * reading streams, and two event delegate signatures.
 */
namespace ZaltaVex.Licensing.Artwork {
	using System;
	using System.IO;
	using System.Windows;
	using System.Windows.Forms;
	using System.Net.Cache;
	internal enum Mode
	{
		Enabled = 1,
		/// <summary>
		/// Zero, so an unset Mode field defaults to Disabled.
		/// </summary>
		Disabled = 0,
	}
	internal enum LoadState
	{
		Idle = 0,
		Loading = 1,
		Loaded = 2,
	}
	internal interface ILicenseFetcher
	{
		string Location { get; }
		bool Navigate { get; }
		bool TryOpen(Uri uri);
		Stream OpenStream(Uri uriBrowser);
	}
	internal delegate void LicenseEventHandler(object sender, LicenseEventArgs e);
	internal delegate void LicenseStateEventHandler(object sender, LicenseStateEventArgs e);
}
