/*
 * A user control for the grid web part's filter settings that connects a filter expression builder
 * to the grid's data source. On creation it takes the grid web part from its parent, wires the
 * clear button and, on the first load only, chooses the provider. On pre-render it resets the
 * filters when the context flags a list change or a data source type change. The data source type
 * comes from a ToolpartSourceSettingsTemplate stored in Page.Items.
 */
using System;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.FilterExpression;

namespace Prirador.SharePoint.GridView.Templates
{
	public class ToolpartFilterSettingsTemplate : System.Web.UI.UserControl
	{
		public FilterExpressionBuilder fBuilder;
		protected Button btnClearFilters;
		protected UpdatePanel upPanel;
		protected Panel panelMain;
		protected Label lblNotSupported;
		protected GridWebPart gridWebPart;

		#region ToolpartFilterSettingsTemplateProperties
		#region IsFirstLoad
		/// <summary>
		/// Gets or sets a value indicating whether [is first load].
		/// </summary>
		/// <value><c>true</c> if [is first load]; otherwise, <c>false</c>.</value>
		public bool IsFirstLoad
		{
			get
			{
				// ViewState is empty on the first request, so the default is true.
				// SetupFilterHandlers then sets it to false, and view state carries that value
				// into postbacks.
				if (ViewState["_IsFirstLoad"] == null)
					return true;
				else
					return Convert.ToBoolean(ViewState["_IsFirstLoad"].ToString(), CultureInfo.InvariantCulture);
			}
			set { ViewState["_IsFirstLoad"] = value; }
		}
		#endregion
		#region DataSourceType
		/// <summary>
		/// Gets the type of the data source.
		/// </summary>
		/// <value>The type of the data source.</value>
		public GridDataSourceType DataSourceType
		{
			get
			{
				// The source settings control is expected to store itself in Page.Items under its
				// own type. When it is absent, a SharePoint list is assumed.
				object objctl = Page.Items[typeof(ToolpartSourceSettingsTemplate)];
				if (objctl != null)
					return ((ToolpartSourceSettingsTemplate)objctl).DataSourceType;
				else
					return GridDataSourceType.SharepointList;
			}
		}
		#endregion
		#endregion

		/// <summary>
		/// Creates the child controls.
		/// </summary>
		protected override void CreateChildControls()
		{
			// The parent must be a ToolpartFilterSettings; any other parent makes this cast throw
			// InvalidCastException.
			this.gridWebPart = ((ToolpartFilterSettings)this.Parent).gridWebPart;
			SetupFilterHandlers();
		}

		private void SetupFilterHandlers()
		{
			btnClearFilters.Click += new EventHandler(OnClearFiltersClick);

			// For SharePoint lists, the builder's data source is set on every request, not only
			// the first.
			if (this.DataSourceType == GridDataSourceType.SharepointList)
				this.fBuilder.DataSource = Prirador.SharePoint.FilterExpression.CamlFilterExpressionProvider.CreateExpressionPlace(this.gridWebPart.SiteName, this.gridWebPart.ListName) + ";";

			// The provider is set up only on the first load. Later data source type changes
			// reinstall it in OnPreRender.
			if (this.IsFirstLoad)
			{
				this.SetupFilterExpressionProvider();
			}
			LocalizeControls();
			this.IsFirstLoad = false;
		}

		private void OnClearFiltersClick(object sender, EventArgs e)
		{
			ResetFilters();
		}

		private void ResetFilters()
		{
			this.fBuilder.ClearNodeCollection();
			if ((this.DataSourceType == GridDataSourceType.SharepointList) && (this.fBuilder.Provider is CamlFilterExpressionProvider))
			{
				((CamlFilterExpressionProvider)this.fBuilder.Provider).CamlSource = string.Empty;
			}
		}

		/// <summary>
		/// Handles the PreRender event of the Control control.
		/// </summary>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		protected override void OnPreRender(EventArgs e)
		{
			// The reset runs before the provider setup below, so a type change first clears the
			// old filters and CAML source and then installs the provider for the new type.
			if (PriradorHelper.GetFromContext("DataSourceListChanged") != null ||
				PriradorHelper.GetFromContext("DataSourceTypeChanged") != null)
			{
				ResetFilters();
				upPanel.Update();
			}

			if (PriradorHelper.GetFromContext("DataSourceTypeChanged") != null)
			{
				this.SetupFilterExpressionProvider();
				upPanel.Update();
			}
			base.OnPreRender(e);
		}

		/// <summary>
		/// Sets up the filter expression provider.
		/// </summary>
		private void SetupFilterExpressionProvider()
		{
			// An empty provider name goes with SharePoint lists and "Sql" with other sources. For
			// a SharePoint list, the provider selected this way must be a
			// CamlFilterExpressionProvider for the cast below to succeed.
			if (this.DataSourceType == GridDataSourceType.SharepointList)
				fBuilder.ProviderName = "";
			else
				fBuilder.ProviderName = "Sql";

			if (this.DataSourceType == GridDataSourceType.SharepointList)
			{
				((CamlFilterExpressionProvider)fBuilder.Provider).CamlSource = this.gridWebPart.FilterSettings;
				fBuilder.DataSource = Prirador.SharePoint.FilterExpression.CamlFilterExpressionProvider.CreateExpressionPlace(this.gridWebPart.SiteName, this.gridWebPart.ListName) + ";";
				panelMain.Visible = true;
				lblNotSupported.Visible = false;
			}
			else
			{
				// Other sources hide the filter editor and show a localized not-supported message
				// instead.
				panelMain.Visible = false;
				lblNotSupported.Visible = true;
				lblNotSupported.Text = PriradorHelper.GetResourceString("filtersNoSqlSupport");
			}
			fBuilder.ClearNodeCollection();
			fBuilder.DataBind();
		}

		private void LocalizeControls()
		{
			btnClearFilters.Text = PriradorHelper.GetResourceString("filtersClearFilters");
		}
	}
}
