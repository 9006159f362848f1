/*
 * Helpers for taxonomy filtering. One pair places a taxonomy user control into a panel and later
 * reads the items matched by its chosen terms, finding the control again by a fixed ID. The others
 * test whether a site and a list can offer taxonomy filtering, and one checks the local farm's
 * installed products against a fixed id list. HasTaxonomy and CheckExistingMetadataFields each
 * open the site from a URL and dispose it before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Prirador.SharePoint.FileCopyMove.AdvancedFilter;

namespace Prirador.SharePoint.FileCopyMove
{
	public static class TaxonomyUtils
	{
		public static void EnableTaxonomyFilter(Page page, Panel panelTaxonomyControl, string SourceSiteUrl, Guid SourceListId, bool isDefaultFilter)
		{
			TaxonomyControl tc = page.LoadControl("/_controltemplates/15/Prirador.SharePoint.FileCopyMove/TaxonomyControl.ascx") as TaxonomyControl;
			// This ID must stay "taxonomyControl", because GetSelectedTaxonomy finds the control
			// by it. The control is inserted at position 0 of the panel and is bound to the source
			// site and list only after it has joined the panel.
			tc.ID = "taxonomyControl";
			tc.ScriptsRegistered = isDefaultFilter;
			panelTaxonomyControl.Controls.AddAt(0, tc);

			tc.Bind(SourceSiteUrl, SourceListId);
		}

		public static List<SPListItem> GetSelectedTaxonomy(Panel panelTaxonomyControl)
		{
			TaxonomyControl tc = panelTaxonomyControl.FindControl("taxonomyControl") as TaxonomyControl;
			// Returns null, not an empty list, when no control with that ID is in the panel, so
			// callers must tell the two cases apart.
			if (tc == null)
				return null;

			return tc.QueryItemsByTerms();
		}

		public static bool HasTaxonomy(string siteUrl)
		{
			if (string.IsNullOrEmpty(siteUrl))
			{
				return false;
			}

			// Returns true once a TaxonomySession was created and both default term stores were
			// read without an exception, even when both stores are null. Any exception is
			// swallowed and leaves the result false.
			var result = false;
			using (var site = new SPSite(siteUrl))
			{
				try
				{
					var taxonomySession = new TaxonomySession(site);
					TermStore defaultKeywordTermStore = taxonomySession.DefaultKeywordsTermStore;

					if (defaultKeywordTermStore != null)
					{
						Console.WriteLine(defaultKeywordTermStore.Name);
					}
					else
					{
						Console.WriteLine("Default keyword store is not configured or not configured properly");
					}

					TermStore defaultSiteCollectionTermStore = taxonomySession.DefaultSiteCollectionTermStore;

					if (defaultSiteCollectionTermStore != null)
					{
						Console.WriteLine(defaultSiteCollectionTermStore.Name);
					}
					else
					{
						Console.WriteLine("Default site collection TermStore is not configured or not configured properly");
					}
					result = true;
				}
				catch
				{
				}
			}
			return result;
		}

		public static bool IsServer()
		{

			Guid[] GuidList = { new Guid("B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0"), new Guid("35466B1A-B17B-4DFB-A703-F74E2A1F5F5E"), new Guid("BC7BAF08-4D97-462C-8411-341052402E71"),
			new Guid("C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C"), new Guid("CBF97833-C73A-4BAF-9ED3-D47B3CFF51BE"), new Guid("B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9"),
			new Guid("298A586A-E3C1-42F0-AFE0-4BCFDC2E7CD0"), new Guid("D6B57A0D-AE69-4A3E-B031-1F993EE52EDC")};

			var product = SPFarm.Local.Products;
			// True when any product id of the local farm appears in the fixed list above.
			var res = product.Any(a => GuidList.Contains(a));

			return res;
		}

		/// <summary>
		/// check existing metadata fields in list
		/// </summary>
		public static bool CheckExistingMetadataFields(string siteUrl, Guid listId)
		{
			if (string.IsNullOrEmpty(siteUrl) || listId.Equals(Guid.Empty))
			{
				return false;
			}

			using (var site = new SPSite(siteUrl))
			{
				using (var web = site.OpenWeb())
				{
					var list = web.Lists[listId];
					if (list == null)
						return false;

					// Stops at the first field for which IsTaxonomy is true; a list with no such
					// field gives false.
					foreach (SPField field in list.Fields)
					{
						if (field.IsTaxonomy())
						{
							return true;
						}
					}

					return false;
				}
			}
		}
	}

}
