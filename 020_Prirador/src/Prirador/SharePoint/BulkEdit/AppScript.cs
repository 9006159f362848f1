namespace Prirador.SharePoint.BulkEdit
{
    /// <summary>The scripts AppScripts.AddScript registers (see its switch).</summary>
    public enum AppScript { App, DatePicker, ExpressionBuilder, FastSearch, Settings, TreeView, JQuery }

    /// <summary>The style sheets AppScripts.AddCss registers.</summary>
    public enum AppStyles { App, BulkEdit }
}
