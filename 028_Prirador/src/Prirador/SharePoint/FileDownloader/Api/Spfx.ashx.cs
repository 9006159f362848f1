/*
 * HTTP handler that answers several client calls with JSON, chosen by a case-insensitive "action"
 * query value. It returns the license check result, the current culture names, the visible fields
 * or views of a list, or the localized resource texts. Field and view lookups take the list id
 * from the query string and skip hidden entries. Any other action throws NotImplementedException.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Web.UI;
using Prirador.SharePoint.FileDownloader.Helpers;
using Prirador.SharePoint.FileDownloader.HttpHandler;
using Prirador.SharePoint.FileDownloader.Model;

namespace Prirador.SharePoint.FileDownloader.Api
{
    /// <summary>
    /// Summary description for Spfx
    /// </summary>
    public class Spfx : BaseHttpHandler
    {
        protected override void ProcessRequestInternal()
        {
            var action = this.Request.QueryString["action"];

            // The null-conditional ToLower sends a missing action to the default branch instead of
            // throwing NullReferenceException there.
            switch (action?.ToLower())
            {
                case "checklicense":
                    var license = new VLicense();
                    var licenseStatus = license.CheckLicense();
                    // The tuple's first item becomes Status and the second becomes Message.
                    var licenseResponse = new CheckLicense() { Status = licenseStatus.Item1, Message = licenseStatus.Item2 };
                    this.ResponseJson(licenseResponse.ToJson());
                    break;
                case "getregionalsettings":
                    var regionalSettings = new RegionalSetting() { cultureName = CodePageHelper.CurrentCultureName, UICulture = CodePageHelper.GetCurrentUICultureName() };
                    this.ResponseJson(regionalSettings.ToJson());
                    break;
                case "getfields":
                    this.ResponseJson(this.GetFields());
                    break;
                case "getviews":
                    this.ResponseJson(this.GetViews());
                    break;
                case "getresourcestext":
                    var resourcesText = new Locale();
                    this.ResponseJson(resourcesText.ToJson());
                    break;

                default:
                    throw new NotImplementedException(action);
            }
        }

        private string GetFields()
        {
            var listIdString = this.Request.QueryString["listID"];
            listIdString.RequireValueFrom("ListID");
            // new Guid throws FormatException when listID is not a GUID.
            var fieldCollection = this.Web.Lists[new Guid(listIdString)].Fields;
            var fields = new List<ItemField>();
            foreach (SPField field in fieldCollection)
            {
                // Hidden fields are left out, so only the fields that users can see are returned.
                if (field.Hidden) continue;
                fields.Add(new ItemField(field));
            }
            return fields.ToJson();
        }

        private string GetViews()
        {
            var listIdString = this.Request.QueryString["listID"];
            listIdString.RequireValueFrom("ListID");
            var viewCollection = this.Web.Lists[new Guid(listIdString)].Views;
            var views = new List<View>();
            foreach (SPView view in viewCollection)
            {
                // Hidden views are skipped in the same way as hidden fields.
                if (view.Hidden) continue;
                views.Add(new View(view));
            }
            return views.ToJson();
        }
    }
}
