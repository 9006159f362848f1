/*
 * Checks the product licence through the component-model LicenseManager, using the provider named
 * in the class attribute. The overload that takes a web part also stores the licence on that part.
 * Unless the licence is activated or unlocked, it writes a banner into a div inserted at the top
 * of the part's controls. The parameterless overload only reports whether validation produced a
 * licence.
 */
using System;
using ZaltaVex.Licensing.v3;
using System.ComponentModel;

namespace Prirador.SharePoint.MiniCalendar
{
  [LicenseProvider(typeof(SecureLicenseManager))] 
  public class VLicense
  {    
    readonly string ProductName = "Prirador Mini Calendar for SharePoint 2013";
    readonly string AttentionImageUrl = "~/_layouts/15/images/PriradorMiniCalendar/attention.gif";
    readonly string TrialMessage = "You are using Trial Version of {0}. It's valid within {1}. " +
      "For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
    readonly string InvalidMessageHtml = "Your License of {0} is expired.<br />" +
      "Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>" +
      "for product support and purchasing information." +
      "If you have a valid license and your system configuration has changed,please refer to the support section at " +
      "<a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>." +
      "<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' " +
      "style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";

    #region static license.

    public bool CheckLicense(BaseWebPart lcb)
    {
      // A validation error is logged and leaves this null, which the code below treats as an
      // invalid licence.
      SecureLicense _license = null;
      try
      {
        _license = System.ComponentModel.LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
        lcb.License = _license;
      }
      catch (Exception ex)
      {
        TraceLogger.WriteError(ex.Message);
      }

      // With no licence, the expired message goes into the banner and the method returns false.
      bool ret = !(_license == null);
      string msg = string.Empty;
      if (!ret)
      {
        msg = string.Format(InvalidMessageHtml, ProductName);
        ret = false;
      }
      else
      {
        // A full licence returns at once with no banner, so any banner div from an earlier check
        // keeps its previous content.
        if (_license.IsActivated || _license.IsUnlocked)
        { 
          return true; 
        } 
        else if (_license.IsTrial)
        {
          TimeSpan ts = _license.GetFirstTimeLimit().RemainingTime;
          // The remaining trial time shows whole days, or hours when under one day: 2 days 5 hours
          // gives "2 days", and 0 days 7 hours gives "7 hours".
          string leftDays = ts.Days != 0 ? ts.Days + " days" : ts.Hours + " hours";
          msg = string.Format(TrialMessage, ProductName, leftDays);
        }
      }
      // This is reached for trials, which still return true, and for missing licences. It is also
      // reached for any other licence state, where msg stays empty.
      if (lcb != null)
      {
        // The banner div is created once at index 0 and reused by later checks.
        if (lcb.FindControl("divLicense") == null)
        {
          var divLicense = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
          divLicense.ID = "divLicense";
          lcb.Controls.AddAt(0, divLicense);
        }

        var divLicense2 = lcb.FindControl("divLicense") as System.Web.UI.HtmlControls.HtmlGenericControl;
        // The markup is a format template: {0} takes the message, inserted as HTML, and {1} takes
        // the attention image URL resolved from its app-relative path.
        divLicense2.InnerHtml = "<div id='spanPriradorLicense'>" +
          "<div style='background-color:#ffffe1;padding:5px;'>" +
          "<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; " +
          "padding-top:3px; padding-bottom:3px'>" +
          "<table width='90%' style='background-color:#ffffe1;'><tr>" +
          "<td style='padding:3px;'><img alt='' border='0' src='{1}' /></td>" +
          "<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table>" +
          "</blockquote></div></div>";
        string image = lcb.Page.ResolveUrl(AttentionImageUrl);
        divLicense2.InnerHtml = string.Format(divLicense2.InnerHtml, msg, image);
      }
      return ret;
    }

    /// <summary>
    /// Validates only and touches no web part or banner.
    /// </summary>
    public bool CheckLicense()
    {
      SecureLicense _license = null;
      try
      {
        _license = System.ComponentModel.LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
      }
      catch (Exception ex)
      {
        TraceLogger.WriteError(ex.Message);
      }

      return !(_license == null);
    }
    #endregion
  }
}
