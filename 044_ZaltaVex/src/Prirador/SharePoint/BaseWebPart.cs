/*
 * Replaces a web part's normal output with an error box once a failure has been reported. A
 * subclass catches an exception and passes it to HandleException, which sets ErrorState and builds
 * the error HTML into ErrorMsg. RenderControl then writes that HTML instead of the normal output,
 * so HandleException must run before rendering for the message to appear. Site administrators also
 * get a More/Hide toggle that shows the exception message and stack trace.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint
{
    public class BaseWebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public BaseWebPart()
        {
            ErrorState = false;
        }

        /// <summary>
        /// When ErrorState is true, base rendering is skipped entirely, so no child controls are
        /// written, only the stored error HTML.
        /// </summary>
        public override void RenderControl(HtmlTextWriter writer)
        {
            if (ErrorState)
                writer.Write(ErrorMsg);
            else
                base.RenderControl(writer);
        }

        private bool ch;
        private string ErrorMsg = "";
        /// <summary>
        /// Backed by ch; the constructor sets it false and HandleException sets it true.
        /// </summary>
        protected bool ErrorState
        {
            get
            {
                return ch;
            }
            set
            {
                ch = value;
            }
        }


        protected void HandleException(Exception ex)
        {
            ErrorState = true;
            // Suffixing the control ID keeps element IDs distinct when several parts on one page
            // have their own IDs, so each More/Hide link toggles only its own block.
            string divId = "errorBlock_" + this.ID;
            string linkId = "showError_" + this.ID;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("<div style=\"color:red;border:1px solid red;padding:10px\"><div style=\"margin-bottom:10px\">");
            sb.AppendLine("WebPart can't be loaded. Please contact your site administrator.");
            sb.AppendLine("</div>");

            // For administrators, the link div starts visible and the details div hidden; the two
            // onclick handlers swap their display styles.
            if (SPContext.Current.Web.CurrentUser.IsSiteAdmin)
            {
                sb.AppendLine("<div style=\"display:block;\" id=\"" + linkId + "\">");
                sb.AppendLine("<a href=\"javascript:void(0)\" onclick=\"document.getElementById('" + linkId + "').style.display='none';document.getElementById('" + divId + "').style.display='block'; \">More...</a>");
                sb.AppendLine("</div>");
                sb.AppendLine("<div style=\"display:none;\" id=\"" + divId + "\">");
                sb.AppendLine("<div style=\"margin-top:10px\">");
                sb.AppendLine(ex.Message);
                sb.AppendLine("<pre>");
                sb.AppendLine(ex.StackTrace);
                sb.AppendLine("</pre>");
                sb.AppendLine("</div>");
                sb.AppendLine("<a href=\"javascript:void(0)\" onclick=\"document.getElementById('" + divId + "').style.display='none';document.getElementById('" + linkId + "').style.display='block'; \">Hide...</a>");

                sb.AppendLine("</div>");
            }


            // Closes the outer red div on both the administrator and non-administrator paths.
            sb.AppendLine("</div>");
            ErrorMsg = sb.ToString();
        }
    }
}
