/*
 * Renders a PriradorLookupSelector field. In display mode it writes HTML links to the referenced
 * items, reading the lookup list with elevated privileges. In edit and new modes it loads the
 * single- or multi-value selector user control and routes Value through it. Before rendering it
 * runs the license check, removing all child controls when that fails, and registers the
 * stylesheet.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Prirador.CrossSiteLookup.Helpers;
using Prirador.CrossSiteLookup.FieldTypeCode;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Web.UI;
using System.Text;

namespace Prirador.CrossSiteLookup
{
	public class PriradorLookupSelectorControl : FieldLicenseBaseControl
	{
		private PriradorLookupSelector field;

		private string SelectorId
		{
			get
			{
				// For example, ID "ctl05" on a multi-value field yields
				// "ctl05__MultiSelectorControl", the ID that GenerateControl assigns and Value
				// searches for.
				return this.ID + (field.AllowMultipleValues ? "__MultiSelectorControl" : "__SelectorControl");
			}
		}
		public PriradorLookupSelectorControl(PriradorLookupSelector parentField)
		{
			this.field = parentField;
		}

		protected override void CreateChildControls()
		{
			if (Field == null || DesignMode)
				return;
			if (this.ControlMode == SPControlMode.Display)
			{
				base.CreateChildControls();
				GenerateDisplayMode();
			}
			else
			{
				// Adds a ScriptManager only when the page has none, since a page allows just one.
				if (ScriptManager.GetCurrent(Page) == null)
				{
					// Create a ScriptManager control and add it 
					// to the Controls collection.
					ScriptManager sm = new ScriptManager();
					sm.ID = "SM";
					sm.EnablePartialRendering = true;
					Controls.Add(sm);
				}
				GenerateControl();
			}
		}
		protected override void OnPreRender(EventArgs e)
		{
			var ph = new PlaceHolder();
            // Runs after CreateChildControls; on failure every child, including the selector, is
            // removed, and only the placeholder filled by CheckLicense is shown.
            var bLicense = FieldLicenseBaseControl.CheckLicense(this, ph);
            if (!bLicense)
            {
                this.Controls.Clear();
            }
            this.Controls.Add(ph);
			if (!DesignMode)
				CssRegistration.Register(Constants.StyleCssPath);
			base.OnPreRender(e);
		}
		public override object Value
		{
			get
			{
				EnsureChildControls();
				SelectorBase sb = FindControl(SelectorId) as SelectorBase;
			    return sb.GetValue();
			}
			set
			{
				EnsureChildControls();
				SelectorBase sb = (FindControl(SelectorId) as SelectorBase);
			    {
			        // IsNew starts true in GenerateControl and is cleared before the stored value
			        // is loaded.
			        sb.IsNew = false;
			        sb.SetValue(value);
			    }
			}
		}
		public override string DisplayTemplateName
		{
			get
			{
			    // The getter ignores any value that was set and always returns this fixed template
			    // name.
			    return "PriradorCrossSiteSelectorDisplay";
			}

			set
			{
				base.DisplayTemplateName = value;
			}
		}
		private void GenerateControl()
		{
			string ascxControlPath = field.AllowMultipleValues ?
				Constants.SelectorMultiControlPath :
				Constants.SelectorControlPath;
			SelectorBase selector = Page.LoadControl(ascxControlPath) as SelectorBase;
			selector.Field = this.field;
            selector.ID = SelectorId;
			selector.IsNew = true;
			selector.ControlMode = ControlMode;
			Controls.Add(selector);
		}

		private void GenerateDisplayMode()
		{
			SPFieldLookupValueCollection values = new SPFieldLookupValueCollection();
			if (!field.AllowMultipleValues)
			{
				SPFieldLookupValue value = this.ListItemFieldValue as SPFieldLookupValue;
				// SPFieldLookupValueCollection derives from List<SPFieldLookupValue>, so the
				// single value is added through that base type.
				if (value != null)
					(values as List<SPFieldLookupValue>).Add(value);
			}
			else
				values = this.ListItemFieldValue as SPFieldLookupValueCollection;

			// An empty field renders nothing.
			if (values == null || values.Count == 0)
				return;
			StringBuilder sb = new StringBuilder();
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				using (SPWeb web = site.OpenWeb(field.LookupWebId))
				{
					Guid listId = new Guid(field.LookupList);
					SPList list = web.Lists[listId];
					string[] showOtherColumns = field.showOtherColumns.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (SPFieldLookupValue lookupValue in values as List<SPFieldLookupValue>)
					{
						// Values with LookupId -1 are skipped. With showOtherColumns
						// "City#Country", item "Alpha" renders as "<a href=...>Alpha, Paris,
						// France</a><br/>"; empty column values are left out.
						if (lookupValue != null && lookupValue.LookupId != -1)
						{
							string listItemUrl = GetItemDisplayFormUrl(list, lookupValue.LookupId);
							sb.AppendFormat("<a href=\"{0}\">{1}", listItemUrl, System.Web.HttpUtility.HtmlEncode(lookupValue.LookupValue));

							if ((showOtherColumns.Length) > 0)
							{
								try
								{
									SPListItem item = list.GetItemByIdSelectedFields(lookupValue.LookupId, showOtherColumns);
									foreach (string col in showOtherColumns)
									{
										string val = "";
										try
										{
											val = item.Fields.GetFieldByInternalName(col).GetFieldValueAsText(item[col]);
										}
										catch (Exception ex)
										{
											LogHelper.WriteToLog(ex);
										}
										if (!string.IsNullOrEmpty(val))
											sb.Append(", " + System.Web.HttpUtility.HtmlEncode(val));
									}
								}
								catch (Exception ex)
								{
									LogHelper.WriteToLog(ex);
								}
							}
							sb.Append("</a><br/>");
						}
					}
				}
			});
			this.TemplateContainer.Controls.Add(new LiteralControl(sb.ToString()));
		}
		private string GetItemDisplayFormUrl(SPList list, int itemId)
		{
			// DefaultDisplayFormUrl "/Lists/Items/DispForm.aspx" with ID 7 becomes an absolute URL
			// ending in "DispForm.aspx?ID=7".
			return list.ParentWeb.Site.MakeFullUrl(list.DefaultDisplayFormUrl + "?ID=" + itemId);
		}
	}
}
