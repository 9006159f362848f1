/*
 * A SharePoint web part that hosts a user control showing the password expiration warning and
 * feeds it shared settings. Localization, redirect URL, days before redirect and message template
 * are personalized at shared scope, hidden from the default pane and edited through the custom
 * tool parts. CreateChildControls loads the control, hands it the settings under short keys and
 * hides it when ResourceHelper.CheckLicense returns true. RefreshState rebuilds that dictionary
 * and clears the control's IsBound flag.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.PasswordExpiration
{
    [CLSCompliant(false)]
    public class PassExpWarning : Microsoft.SharePoint.WebPartPages.WebPart
    {
        string _Localization = "1033.English";
        private int _DaysForRedirect = -1;
        /// <summary>
        /// The initializer runs at construction, before OnInit applies Localization, so the default
        /// template uses whatever localization ResourceHelper holds then; stored personalization
        /// may replace it afterwards.
        /// </summary>
        string _MessageTemplate = ResourceHelper.GetLocalizedString("DefaultWebPartMessageTemplate");

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public string Localization
        {
            get { return _Localization; }
            set { _Localization = value; }
        }

        string _RedirectUrl;
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string RedirectUrl
        {
            get { return _RedirectUrl; }
            set { _RedirectUrl = value; }
        }
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public int DaysForRedirect
        {
            get { return _DaysForRedirect; }
            set { _DaysForRedirect = value; }
        }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string MessageTemplate
        {
            get { return _MessageTemplate; }
            set { _MessageTemplate = value; }
        }

        private VPEWUserControl _tmUC = null;

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            string path = @"/_controltemplates/15/PriradorPasswordExpiration/VPEWUserControl.ascx";
            // With "as", a control of another type yields null and all setup below is skipped, so
            // the part shows nothing.
            _tmUC = Page.LoadControl(path) as VPEWUserControl;

            if (_tmUC != null)
            {
                _tmUC.ID = "__vpeuc";
                 // RefreshState fills the same three keys; a key renamed here must be renamed
                 // there too.
                 _tmUC.Properties = new Dictionary<string, object>();
                _tmUC.Properties.Add("RURL", RedirectUrl);
                _tmUC.Properties.Add("DTR", DaysForRedirect);
                _tmUC.Properties.Add("MT", MessageTemplate);

                // The control is added before the license check, so it stays in the control tree
                // even when hidden.
                Controls.Add(_tmUC);
                if (ResourceHelper.CheckLicense(_tmUC, true))
                {
                    _tmUC.Visible = false;
                }
            }

        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Applies the personalized Localization to ResourceHelper once base initialization has
            // run.
            ResourceHelper.SetLocalization(Localization);
        }

        public override ToolPart[] GetToolParts()
        {
            // The array order sets the tool part order: settings, about, then the standard web
            // part tool part.
            ToolPart[] tp = new ToolPart[3];            

            // SettingsToolpart is given this part's ID.
            tp[0] = new SettingsToolpart(ID);
            tp[0].Title = ResourceHelper.GetLocalizedString("ToolpartTitle");
            tp[1] = new AboutToolpart();
            tp[1].Title = ResourceHelper.GetLocalizedString("AboutToolPartTitle");
            tp[2] = new WebPartToolPart();
            return tp;
        }

        public void RefreshState()
        {
            // Makes sure CreateChildControls has run so _tmUC exists before its properties are
            // replaced.
            EnsureChildControls();
            _tmUC.Properties = new Dictionary<string, object>();
            _tmUC.Properties.Add("RURL", RedirectUrl);
            _tmUC.Properties.Add("DTR", DaysForRedirect);
            _tmUC.Properties.Add("MT", MessageTemplate);
            // обнуляем состояние возможно данные надо перезагрузить
            _tmUC.IsBound = false;
        }

    }
}
