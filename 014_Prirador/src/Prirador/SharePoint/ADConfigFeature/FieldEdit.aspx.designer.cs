namespace Prirador.SharePoint.ADConfigFeature {
    
    
    public partial class FieldEdit {
        
        protected global::System.Web.UI.WebControls.TextBox tbDisplayName;
        
        protected global::System.Web.UI.WebControls.TextBox tbPropertyName;
        
        protected global::System.Web.UI.WebControls.TextBox tbSortOrder;
        
        protected global::System.Web.UI.WebControls.CheckBox cbAllowEmptyValues;
        
        protected global::System.Web.UI.WebControls.CheckBox cbCaching;
        
        protected global::System.Web.UI.WebControls.CheckBox cbIsLookup;
        
        protected global::System.Web.UI.WebControls.ListBox lbxLookupValues;
        
        protected global::System.Web.UI.WebControls.TextBox tbNewLookupValue;
        
        protected global::System.Web.UI.WebControls.ImageButton imbDeleteLookupValue;
        
        protected global::System.Web.UI.WebControls.ImageButton imbNewLookupValue;
        
        protected global::System.Web.UI.WebControls.TextBox tbMaxValueLength;
        
        protected global::System.Web.UI.WebControls.CheckBox cbAllowMultipleValues;
        
        protected global::System.Web.UI.WebControls.DropDownList ddlTabName;
        
        protected global::System.Web.UI.WebControls.DropDownList ddlFieldFormats;
        
        protected global::System.Web.UI.WebControls.DropDownList ddlFieldType;
        
        protected global::System.Web.UI.WebControls.Button btnSave;
        
        protected global::System.Web.UI.WebControls.Button btnCancel;
        
        protected global::System.Web.UI.WebControls.Label lbHeader;
        
        protected global::System.Web.UI.WebControls.Label lbMaxVLMessage;
        
        protected global::System.Web.UI.WebControls.Label lbActionName;
        
        protected global::System.Web.UI.WebControls.RangeValidator rvSortOrder;
        
        protected global::System.Web.UI.WebControls.HyperLink hlHome;
        
        protected global::System.Web.UI.WebControls.HyperLink hlSiteSettings;
        
        protected global::System.Web.UI.WebControls.HyperLink hlSettingsPage;
        
        protected global::System.Web.UI.WebControls.HyperLink hlFields;
        
        protected global::System.Web.UI.WebControls.Panel pnTextField;
        
        protected global::System.Web.UI.WebControls.Panel pnIntegerField;
        
        protected global::System.Web.UI.WebControls.TextBox tbMinValue;
        
        protected global::System.Web.UI.WebControls.TextBox tbMaxValue;
        
        protected global::System.Web.UI.WebControls.Panel pnPersonField;
        
        protected global::System.Web.UI.WebControls.TextBox tbPersons;
        
        protected global::System.Web.UI.WebControls.Panel pnDateTimeField;
        
        protected global::System.Web.UI.WebControls.CheckBox cbDateOnly;
        
        protected global::System.Web.UI.UpdatePanel upSettings;
    }
}
