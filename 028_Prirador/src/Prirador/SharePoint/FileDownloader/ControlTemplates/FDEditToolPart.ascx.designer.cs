namespace Prirador.SharePoint.FileDownloader.ControlTemplates
{
	public partial class FDEditToolPart
	{
		protected global::System.Web.UI.WebControls.Label lblSiteUrl;
		protected global::System.Web.UI.WebControls.TextBox txbSiteUrl;
		protected global::System.Web.UI.WebControls.Button btnApplySite;
		protected global::System.Web.UI.WebControls.Label lblList;
		protected global::System.Web.UI.WebControls.DropDownList ddlList;
		protected global::System.Web.UI.WebControls.Label lblView;
		protected global::System.Web.UI.WebControls.DropDownList ddlViews;
		protected global::System.Web.UI.WebControls.Label lblAllowedViews;
		protected global::System.Web.UI.UserControl viewsPicker;
		protected global::System.Web.UI.WebControls.Label lblFilter;
		protected global::System.Web.UI.WebControls.CheckBox cbEnableFilter;
		protected global::System.Web.UI.WebControls.Label lblFastSearch;
		protected global::System.Web.UI.WebControls.CheckBox cbEnableFastSearch;
		protected global::System.Web.UI.UserControl fieldsPicker;
		protected global::System.Web.UI.WebControls.Label lblFastSearchViews;
		protected global::System.Web.UI.WebControls.DropDownList ddlFastSearchViews;
		protected global::System.Web.UI.WebControls.Label lblTaxonomyPicker;
		protected global::System.Web.UI.WebControls.CheckBox cbTaxonomyPicker;
		protected global::System.Web.UI.WebControls.Label lblFileSize;
		protected global::System.Web.UI.WebControls.TextBox txbFileSize;
		protected global::System.Web.UI.WebControls.Label lblDisplayedFieldName;
		protected global::System.Web.UI.WebControls.DropDownList ddlDisplayedField;
		protected global::System.Web.UI.WebControls.Label lblEnableLink;
		protected global::System.Web.UI.WebControls.CheckBox cbEnableLink;
		protected global::System.Web.UI.WebControls.Label lblShowFileSize;
		protected global::System.Web.UI.WebControls.CheckBox cbShowFileSize;
		protected global::System.Web.UI.WebControls.Label lblItemCount;
		protected global::System.Web.UI.WebControls.TextBox txbItemCount;
	}
}
