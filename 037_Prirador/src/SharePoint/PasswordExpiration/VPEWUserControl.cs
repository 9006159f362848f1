using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.PasswordExpiration.Dto;

namespace Prirador.SharePoint.PasswordExpiration
{
    /// <summary>
    /// The warning control of PassExpWarning, written from its caller: shows the user's expiry message
    /// (MT, or the service's default) and redirects to RURL when DTR days or fewer are left.
    /// </summary>
    public class VPEWUserControl : UserControl
    {
        protected Label lbMessage;
        public Dictionary<string, object> Properties { get; set; }
        public bool IsBound { get; set; }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (IsBound || Properties == null) return;
            IsBound = true;
            UserDto user = new PasswordExpirationService().GetUser();
            if (user == null || user.PassLiveDays < 0) return;
            string template = Properties["MT"] as string;
            lbMessage.Text = string.Format(string.IsNullOrEmpty(template) ? ResourceHelper.GetLocalizedString("DefaultWebPartMessageTemplate") : template, user.AccountName, DateTime.Now.Date.AddDays(user.PassLiveDays).ToShortDateString(), user.PassLiveDays);
            string url = Properties["RURL"] as string;
            if (!string.IsNullOrEmpty(url) && user.PassLiveDays <= (int)Properties["DTR"])
                Response.Redirect(url, false);
        }
    }

    /// <summary>Base of the settings user control (PESControl).</summary>
    public class BaseControl : UserControl
    {
    }
}
