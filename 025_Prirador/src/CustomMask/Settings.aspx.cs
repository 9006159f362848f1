/*
 * Code-behind for a settings layouts page. On load, a failed license check, reported into
 * phInnerControl, hides the field-settings placeholder. CurrentListId gives the current context's
 * list ID as a string.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.CustomMask
{
    public class Settings : LicensePageBase
    {
        protected PlaceHolder phInnerControl;
        protected PlaceHolder phFieldSetting;
        protected Label lbPageTitle2;

        protected override void OnLoad(EventArgs e)
        {
            // The page still loads when the license fails; only phFieldSetting is hidden.
            if (!CheckLicense(new FieldLicenseBaseControl(), phInnerControl, true)) phFieldSetting.Visible = false;
        }

        public String CurrentListId
        {
            get
            {
                return SPContext.Current.ListId.ToString();
            }
        }
    }
}
