using System;
using System.ComponentModel;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Model.Dto;
using ZaltaVex.Licensing.v3;

namespace Prirador.KanbanTaskManager
{
    /// <summary>The Kanban board's licence check, through the licensing runtime's provider.</summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        private const string ProductName = "Prirador Kanban Task Manager";
        private const string ExpiredMessage = "Your License of {0} is expired.";
        private const string TrialMessage = "You are using Trial Version of {0}.";

        /// <summary>The valid licence, or null: a refusal is traced.</summary>
        private SecureLicense Validate()
        {
            try
            {
                return LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                TraceProvider.WriteTrace(ex);
                return null;
            }
        }

        /// <summary>True when licensed; otherwise, and for a trial, puts the product's banner first in ph.</summary>
        public bool CheckLicense(PlaceHolder ph)
        {
            var license = Validate();
            if (license != null && (license.IsActivated || license.IsUnlocked || !license.IsTrial)) return true;
            if (ph != null)
            {
                var banner = new HtmlGenericControl("div") { ID = "divLicense" };
                banner.InnerHtml = "<div id='spanPriradorLicense' style='background-color:#ffffe1;padding:5px;color:red'>" + string.Format(license == null ? ExpiredMessage : TrialMessage, ProductName) + "</div>";
                ph.Controls.AddAt(0, banner);
            }
            return license != null;
        }

        /// <summary>The licence state as the client app reads it (licenses.ashx).</summary>
        public LicenseStatus CheckLicense()
        {
            var license = Validate();
            return new LicenseStatus { Status = license != null, Message = license == null ? string.Format(ExpiredMessage, ProductName) : string.Empty };
        }
    }
}
