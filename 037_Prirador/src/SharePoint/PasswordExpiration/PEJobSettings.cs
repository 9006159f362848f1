/*
 * Layouts page that shows a link back to the site's settings page, labeled with a localized
 * string.
 */
using System;
using System.Web.Script.Serialization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.DirectoryServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.PasswordExpiration
{
    [CLSCompliant(false)]
    public class PEJobSettings : LayoutsPageBase
    {


        protected HyperLink hlBackToSettings;

        #region Methods

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            this.hlBackToSettings.NavigateUrl = SPContext.Current.Site.Url + "/_layouts/settings.aspx";
            this.hlBackToSettings.Text = ResourceHelper.GetLocalizedString("BackToSettings");
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // OnInit runs before OnLoad, so the localization set here is already in place when
            // OnLoad looks up the BackToSettings text.
            ResourceHelper.SetLocalization("1033.English");
        }

        #endregion
    }
}
