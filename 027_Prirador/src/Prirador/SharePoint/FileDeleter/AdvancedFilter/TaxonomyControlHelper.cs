using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.FileDeleter.AdvancedFilter
{
    /// <summary>
    /// Adds the taxonomy filter to a panel, queries through it, and checks farm products.
    /// </summary>
    internal static class TaxonomyControlHelper
    {
        /// <summary>
        /// Add on form taxonomy control with settings
        /// </summary>
        /// <param name="page">page for add control</param>
        /// <param name="panel">location for control</param>
        /// <param name="url">site where locate control</param>
        /// <param name="id">target list id</param>
        /// <param name="scriptsRegistered">flag that script includes are already registered</param>
        internal static void LoadTaxonomyControl(Page page, Panel panel, string url, Guid id, bool scriptsRegistered)
        {
            // The returned value is used without a null check, so the path must load a
            // TaxonomyControl.
            var taxonomyControl = page.LoadControl("/_controltemplates/15/Prirador.SharePoint.FileDeleter/TaxonomyControl.ascx") as TaxonomyControl;
            taxonomyControl.ID = "taxonomyControl";
            taxonomyControl.ScriptsRegistered = scriptsRegistered;

            // Added to the panel before Initialize so the control is in the page tree when it
            // builds its picker.
            panel.Controls.AddAt(0, taxonomyControl);

            taxonomyControl.Initialize(url, id);
        }

        /// <summary>
        /// Get list items by taxonomy control setting
        /// </summary>
        /// <param name="panel">where control is exist</param>
        /// <returns>return collection with item</returns>
        internal static List<SPListItem> FindTaggedItems(Panel panel)
        {
            // Looks up the ID set in LoadTaxonomyControl; returns null when the filter was not
            // added.
            var currControl = panel.FindControl("taxonomyControl") as TaxonomyControl;

            if (currControl == null)
            {
                return null;
            }

            return currControl.QueryTaggedItems();
        }

        /// <summary>
        /// Checks the products installed in the farm
        /// </summary>
        /// <returns>Return TRUE if the farm has one of the listed products installed</returns>
        internal static bool HasRequiredProducts()
        {
            Guid[] productIds = 
            { 
                new Guid("B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0"),
                new Guid("35466B1A-B17B-4DFB-A703-F74E2A1F5F5E"),
                new Guid("BC7BAF08-4D97-462C-8411-341052402E71"),
                new Guid("C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C"),
                new Guid("CBF97833-C73A-4BAF-9ED3-D47B3CFF51BE"),
                new Guid("B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9"),
                new Guid("298A586A-E3C1-42F0-AFE0-4BCFDC2E7CD0"),
                new Guid("D6B57A0D-AE69-4A3E-B031-1F993EE52EDC") 
            };

            // True when at least one installed farm product matches one of these IDs.
            return SPFarm.Local.Products.Any(guid => productIds.Contains(guid));
        }
    }
}
