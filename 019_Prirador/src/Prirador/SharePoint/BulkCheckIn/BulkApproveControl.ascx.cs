/*
 * User control that holds the approval choice: a radio list whose selected value is a moderation
 * status number, and a comment box. It also keeps the source site URL and list ID in ViewState
 * across postbacks. GetApproveInfo packs the chosen status and the comment into an ApproveInfo.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Prirador.Helpers;

namespace Prirador.SharePoint.BulkCheckIn
{
    public class PriradorApproveControl : UserControl
    {
        protected RadioButtonList rblApprove;
        protected TextBox tbxComment;

        /// <summary>
        /// Both ViewState-backed getters fall back to a default when nothing was stored: an empty
        /// string here and Guid.Empty for SourceListId.
        /// </summary>
        public string SourceSiteUrl
        {
            get
            {
                if (ViewState["SourceSiteUrl"] != null)
                    return ViewState["SourceSiteUrl"].ToString();
                return String.Empty;
            }
            set
            {
                ViewState["SourceSiteUrl"] = value;
            }
        }

        public Guid SourceListId
        {
            get
            {
                if (ViewState["SourceListId"] == null)
                    return Guid.Empty;
                return (Guid)ViewState["SourceListId"];
            }
            set
            {
                ViewState["SourceListId"] = value;
            }
        }

        private void AddSubscription()
        {
        }

        private void AddLocalization()
        {
        }

        protected override void OnInit(EventArgs e)
        {
            AddSubscription();
            AddLocalization();
        }

        protected override void OnLoad(EventArgs e)
        {
        }

        internal ApproveInfo GetApproveInfo()
        {
            // The selected radio value is parsed as an integer and cast to SPModerationStatusType.
            // With no selection the value is empty and int.Parse throws.
            return new ApproveInfo()
            {
                Status = (SPModerationStatusType)int.Parse(rblApprove.SelectedValue),
                Comment = tbxComment.Text
            };
        }
    }
}
