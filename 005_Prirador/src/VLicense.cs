/*
 * Validates this class through the licence provider named on its attribute and reports whether a
 * SecureLicense came back.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Text;using System.Web;using System.ComponentModel;using ZaltaVex.Licensing.v3;using Prirador.Licensing.Helpers;namespace Prirador.ClockAndWeather{
/// <summary>
/// A thrown exception is traced and leaves license null, so the check returns false.
/// </summary>
[LicenseProvider(typeof(SecureLicenseManager))]public class VLicense{public bool CheckLicense(){SecureLicense license=null;try{license=LicenseManager.Validate(typeof(VLicense),this)as SecureLicense;}catch(Exception e){PriradorTraceProvider.WriteLicensingTrace(e.Message);}return!(license==null);}}}
