/*
 * Provides the check-in options: version type, keep checked out, and a comment. Site URL and list
 * id are kept in ViewState so they survive postbacks. On the first load the control opens that
 * list and shows the version choice only when the list has both versioning and minor versions
 * enabled. Picking version value "1" disables the keep-checked-out choice. GetCheckInInfo then
 * packs the current choices into a CheckInInfo.
 */
using System;
using Prirador.Helpers;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.BulkCheckIn;

namespace Prirador.SharePoint.BulkCheckIn
{
    /// <summary>
    /// Custom checkin options control
    /// </summary>
    public class PriradorCheckInControl: System.Web.UI.UserControl
    {
        protected System.Web.UI.WebControls.RadioButtonList rblKeepCheckedOut;
        protected System.Web.UI.WebControls.RadioButtonList rblVersionType;
        protected System.Web.UI.WebControls.TextBox tbxCheckinDescription;
        protected System.Web.UI.WebControls.Label lblVersionType;

        public string SourceSiteUrl
        {
            // Returns an empty string until a value has been set.
            get { return ViewState["SourceSiteUrl"] != null ? ViewState["SourceSiteUrl"].ToString() : string.Empty; }
            set { ViewState["SourceSiteUrl"] = value; }
        }

        public Guid SourceListId
        {
            // Unboxes the stored Guid; unset gives Guid.Empty.
            get { return ViewState["SourceListId"] != null ? (Guid)ViewState["SourceListId"] : Guid.Empty; }
            set { ViewState["SourceListId"] = value; }
        }
        #region Event Handlers
        private void AddSubscription()
        {
            // wire up the event
            this.rblVersionType.SelectedIndexChanged += new System.EventHandler(this.rblVersionType_SelectedIndexChanged);
        }
        /// <summary>
        /// Add localized strings
        /// </summary>
        private void AddLocalization()
        {
            this.lblVersionType.Text = ResourceHelper.GetLocalizedString("lblVersionType");
        }

        protected override void OnInit(EventArgs e)
        {
            // Runs on every request, so the change handler and the label text are in place on
            // postbacks too.
            AddSubscription();
            AddLocalization();
        }

        protected override void OnLoad(EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                // SourceSiteUrl and SourceListId must be set before this load, or opening the list
                // fails.
                SetRblVersionVisibility();
            }
        }

        private void SetRblVersionVisibility()
        {
            try
            {
                using (var currentSite = new Microsoft.SharePoint.SPSite(SourceSiteUrl))
                {
                    using (var currentWeb = currentSite.OpenWeb())
                    {
                        Microsoft.SharePoint.SPList currentList = currentWeb.Lists[SourceListId];
                        this.rblVersionType.Visible = currentList.EnableVersioning && currentList.EnableMinorVersions;
                        this.lblVersionType.Visible = rblVersionType.Visible;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure opening the site or list hides the whole control.
                this.Visible = false;
            }
        }

        private void rblVersionType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With the box disabled, GetCheckInInfo always reports KeepCheckOut false.
            rblKeepCheckedOut.Enabled = !rblVersionType.SelectedValue.Equals("1"); // checkin type != major
        }
        #endregion Event Handlers
        /// <summary>
        /// returns dto CheckinInfo
        /// </summary>
        /// <returns></returns>
        internal CheckInInfo GetCheckInInfo()
        {
            // SelectedValue must be a name or number of SPCheckinType; "1" parses to MajorCheckIn,
            // and an empty or unknown value makes Enum.Parse throw.
            var info = new CheckInInfo()
                       {
                           CheckInType = (Microsoft.SharePoint.SPCheckinType)Enum.Parse(typeof(Microsoft.SharePoint.SPCheckinType), this.rblVersionType.SelectedValue),
                           Comment = this.tbxCheckinDescription.Text,
                           KeepCheckOut = this.rblKeepCheckedOut.Enabled && this.rblKeepCheckedOut.SelectedValue.Equals("1")
                       };
            return info;
        }
    }
}
