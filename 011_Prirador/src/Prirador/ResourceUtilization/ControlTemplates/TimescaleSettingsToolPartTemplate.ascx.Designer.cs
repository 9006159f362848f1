namespace Prirador.ResourceUtilization.ControlTemplates {
    
    
    public partial class TimescaleSettingsToolPartTemplate {
        
        /// <summary>
        /// lblHoursTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblHoursTopTierLabelFormat;
        
        /// <summary>
        /// tbxHoursTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbxHoursTopTierLabelFormat;
        
        /// <summary>
        /// lblHoursBottomTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblHoursBottomTierLabelFormat;
        
        /// <summary>
        /// tbxHoursBottomTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbxHoursBottomTierLabelFormat;
        
        /// <summary>
        /// lblQuarterDaysTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblQuarterDaysTopTierLabelFormat;
        
        /// <summary>
        /// tbxQuarterDaysTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbxQuarterDaysTopTierLabelFormat;
        
        /// <summary>
        /// lblQuarterDaysBottomTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblQuarterDaysBottomTierLabelFormat;
        
        /// <summary>
        /// tbxQuarterDaysBottomTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbxQuarterDaysBottomTierLabelFormat;
        
        /// <summary>
        /// lblDaysTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblDaysTopTierLabelFormat;
        
        /// <summary>
        /// tbxDaysTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbxDaysTopTierLabelFormat;
        
        /// <summary>
        /// lblDaysBottomTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblDaysBottomTierLabelFormat;
        
        /// <summary>
        /// tbxDaysBottomTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbxDaysBottomTierLabelFormat;
        
        /// <summary>
        /// lblWeeksTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblWeeksTopTierLabelFormat;
        
        /// <summary>
        /// tbxWeeksTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbxWeeksTopTierLabelFormat;
        
        /// <summary>
        /// lblWeeksBottomTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblWeeksBottomTierLabelFormat;
        
        /// <summary>
        /// tbxWeeksBottomTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbxWeeksBottomTierLabelFormat;
        
        /// <summary>
        /// cbShowWeekNumber control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.CheckBox cbShowWeekNumber;
        
        /// <summary>
        /// lblThirdsOfMonthTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblThirdsOfMonthTopTierLabelFormat;
        
        /// <summary>
        /// tbxThirdsOfMonthTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbxThirdsOfMonthTopTierLabelFormat;
        
        /// <summary>
        /// lblMonthsBottomTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblMonthsBottomTierLabelFormat;
        
        /// <summary>
        /// tbxMonthsBottomTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbxMonthsBottomTierLabelFormat;
        
        /// <summary>
        /// lblQuartersTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblQuartersTopTierLabelFormat;
        
        /// <summary>
        /// tbxQuartersTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbxQuartersTopTierLabelFormat;
        
        /// <summary>
        /// lblHalfYearsTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Label lblHalfYearsTopTierLabelFormat;
        
        /// <summary>
        /// tbxHalfYearsTopTierLabelFormat control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.WebControls.TextBox tbxHalfYearsTopTierLabelFormat;
    }
}
