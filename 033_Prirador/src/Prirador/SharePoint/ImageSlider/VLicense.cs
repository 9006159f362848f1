/*
 * Checks the product license through the .NET LicenseManager, using the provider named by the
 * LicenseProvider attribute on the class. One CheckLicense overload only reports whether a license
 * object was returned. The other also writes a warning banner at the top of a PlaceHolder for a
 * missing or trial license, and returns true at once for an activated or unlocked license. In both
 * overloads, exceptions from validation are traced and treated as no license, so that step never
 * throws to the caller.
 */
namespace Prirador.SharePoint.ImageSlider
{
	using System;
	using System.ComponentModel;
    using System.Web.UI.WebControls;
	
	using ZaltaVex.Licensing.v3;
	using Prirador.Licensing.Helpers;
	
	/// <summary>
	/// License Info.
	/// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]	
	public class VLicense
    {
                                             
		/// <summary>
		/// In the message templates, {0} takes this product name, and {1} in the trial text takes
		/// the remaining time, such as "12 days".
		/// </summary>
		private readonly string _strProductName = "Prirador Image Slider";
        private readonly string _strWarningIcon = "~/_layouts/15/images/Prirador.SharePoint.ImageSlider/attention.gif";
        private readonly string _strTrialCheckMessage = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
		private readonly string _strExpiredCheckMessage = "Your License of {0} is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>" +
                                                          "for product support and purchasing information." +
                                                          "If you have a valid license and your system configuration has changed,please refer to the support section at " +
                                                          "<a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>." +
                                                          "<br />For the latest news and updates please go to " + 
                                                          "<a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";

            
        public bool CheckLicense(PlaceHolder ph)
        {
			SecureLicense license = null;
			
			//store result
			bool result = false;  
            //message shown to the user
			string msg = string.Empty;    
       
			try
			{
		        // LicenseManager.Validate throws a LicenseException when the provider grants no
		        // license, and the catch below turns that into a null license.
		        license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
                
			}
			catch (Exception ex)
			{
				PriradorTraceProvider.WriteLicensingTrace(ex.Message);		
			}  
        
			//step1, pass license validation
			result = license != null;        
             
        	// A null license gets the expired message and a false result, and the banner is still
        	// rendered below.
        	if (!result)
			{
				msg = string.Format(_strExpiredCheckMessage, _strProductName);
				result = false;
        
			}
			else
			{
				//pass  
				if (license.IsActivated || license.IsUnlocked)
				{
					// Activated or unlocked licenses return before the banner code, so any banner
					// already in the placeholder is left unchanged.
					return true;
				}
            
				//trial
				else if (license.IsTrial)
				{
					// Under one full day the time is shown in hours: 0 days 5 hours gives "5
					// hours". Otherwise only whole days are shown, so 2 days 20 hours reads "2
					// days".
					TimeSpan ts = license.GetFirstTimeLimit().RemainingTime;
                    string whenExp = ts.Days == 0 ? ts.Hours + " hours" : ts.Days + " days";
                    msg = string.Format(_strTrialCheckMessage, _strProductName, whenExp);                    				
				}
			}  
                                                           
			//show dialog.
			if (ph != null)
			{           
				//create a div
				System.Web.UI.HtmlControls.HtmlGenericControl divLicense;   
                
				// Reusing the div found by its ID means repeated calls on the same placeholder
				// update one banner instead of adding more. A new div goes in at index 0 so it
				// renders before the placeholder's other controls.
				if (ph.FindControl("divLicense") == null)
				{
					divLicense = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
					divLicense.ID = "divLicense";
					ph.Controls.AddAt(0, divLicense);                    
				}    
				else
				{
					divLicense = ph.FindControl("divLicense") as System.Web.UI.HtmlControls.HtmlGenericControl;                    
				}                
                // The message is inserted as raw HTML, and the icon's app-relative ~ path is
                // resolved against ph.Page, which therefore must not be null.
                divLicense.InnerHtml = string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>" +
                    @"<table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td>" + 
                    @"<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", msg, ph.Page.ResolveUrl(_strWarningIcon));                
			}           
			// A trial returns true with its banner. A valid license that is not activated,
			// unlocked or trial also returns true, with an empty message in the banner.
			return result;
		}        
                
        /// <summary>
        /// Runs the same validation without any UI, returning true whenever a license object comes
        /// back; trial or activation state is not examined.
        /// </summary>
        public bool CheckLicense() {
            SecureLicense license = null;
            try {
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex) {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }
            return license != null;
        }
    }
}
