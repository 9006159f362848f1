/*
 * Workflow activity that finds a user by login name in the web's site user information list and
 * writes one of that user's values, as text, into PropertyValueVariable. It first looks for a list
 * field named UserProperty on the matching row. If there is no such field, it loads the SPUser
 * with the row's ID and reads a same-named SPUser property by reflection through GetPropertyValue.
 * Every failure is logged and none is rethrown, so the activity always closes, and on failure
 * PropertyValueVariable keeps whatever value it had before.
 */
namespace Prirador.Sharepoint.Activities {
    using Prirador.Sharepoint.Activities.Permissions; 
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Linq;
    using System.Reflection;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Serialization;
    using System.Workflow.Runtime;
    using Microsoft.SharePoint.WorkflowActions;
    using System.Diagnostics;
    using System.ComponentModel.DataAnnotations;
    using Microsoft.SharePoint;
    using System.Text;

    /// <summary>
    /// Retrieves users property value (e.g. department, job title etc.)
    /// </summary>
    public class LookupUserInfo : Prirador.Sharepoint.Activities.BaseSharepointActivity {
        public LookupUserInfo() {
            this.InitializeComponent();
        }
        
        /// <summary>
        /// Supplies the web whose SiteUserInfoList and SiteUsers are searched in Execute.
        /// </summary>
        public static DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.LookupUserInfo));

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Description("Context")]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context {
            get {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(this.GetValue(Prirador.Sharepoint.Activities.LookupUserInfo.__ContextProperty)));
            }
            set {
                this.SetValue(Prirador.Sharepoint.Activities.LookupUserInfo.__ContextProperty, value);
            }
        }
        
        /// <summary>
        /// Output slot; it is written only when a value is found, so after a failed lookup it keeps
        /// its earlier value.
        /// </summary>
        public static System.Workflow.ComponentModel.DependencyProperty PropertyValueVariableProperty = System.Workflow.ComponentModel.DependencyProperty.Register("PropertyValueVariable", typeof(System.String), typeof(Prirador.Sharepoint.Activities.LookupUserInfo));
        
        /// <summary>
        /// Compared for equality against the Name field of the user information list, so it must
        /// match the stored login name exactly.
        /// </summary>
        public static DependencyProperty UserNameProperty = System.Workflow.ComponentModel.DependencyProperty.Register("UserName", typeof(System.String), typeof(Prirador.Sharepoint.Activities.LookupUserInfo));

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Description("User name")]
        public string UserName {
            get
            {
                return ((string)(GetValue(Prirador.Sharepoint.Activities.LookupUserInfo.UserNameProperty)));
            }
            set
            {
                SetValue(Prirador.Sharepoint.Activities.LookupUserInfo.UserNameProperty, value);
            }
        }
        
        /// <summary>
        /// Tried first as a list field name and then as a public SPUser property name.
        /// </summary>
        public static DependencyProperty UserPropertyProperty = System.Workflow.ComponentModel.DependencyProperty.Register("UserProperty", typeof(System.String), typeof(Prirador.Sharepoint.Activities.LookupUserInfo));
        
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Description("User property")]
        public string UserProperty {
            get
            {
                return ((string)(GetValue(Prirador.Sharepoint.Activities.LookupUserInfo.UserPropertyProperty)));
            }
            set
            {
                SetValue(Prirador.Sharepoint.Activities.LookupUserInfo.UserPropertyProperty, value);
            }
        }
        
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Description("Property value variable")]
        public string PropertyValueVariable {
            get
            {
                return ((string)(GetValue(Prirador.Sharepoint.Activities.LookupUserInfo.PropertyValueVariableProperty)));
            }
            set
            {
                SetValue(Prirador.Sharepoint.Activities.LookupUserInfo.PropertyValueVariableProperty, value);
            }
        }
        
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext) {
            try {
                this.ExecutionContext = executionContext;
                // Stays empty on success; each failure branch stores one message that is logged
                // after the lookup.
                var error = string.Empty;
                var userList = this.__Context.Web.SiteUserInfoList;
                var query = new SPQuery();
                // Escaping keeps the user name from breaking the CAML XML. For example, "a&b"
                // becomes "a&amp;b" and a quote becomes "&apos;".
                query.Query = "<Where><Eq><FieldRef Name='Name' /><Value Type='Text' >" + System.Security.SecurityElement.Escape(UserName) + "</Value></Eq></Where>";
                // The query holds only a Where clause, so every row whose Name equals the user
                // name is returned.
                var items = userList.GetItems(query);
                if (items != null && items.Count > 0) {
                    // Only the first row is used when several rows share the same Name.
                    var item = items[0];
                    // A list field takes precedence over an SPUser property of the same name.
                    if (item.Fields.ContainsField(UserProperty)) {
                        // A field that exists but holds null makes ToString throw; the outer catch
                        // logs that exception, and the output stays unchanged.
                        PropertyValueVariable = item[UserProperty].ToString();
                    }
                    else {
                        try {
                            // The row's ID is used as the user ID for GetByID.
                            var user = this.__Context.Web.SiteUsers.GetByID(item.ID);
                            PropertyValueVariable = GetPropertyValue(user, UserProperty);
                        }
                        catch (Exception) {
                            // A failure in GetByID and a missing property both end up here and
                            // produce the same "Could not find property" message.
                            error = string.Format("Could not find property named \"{0}\"", UserProperty);
                        }
                    }
                }
                else {
                    error = string.Format("Could not find user \"{0}\"", UserName);
                }
                if (!string.IsNullOrEmpty(error)) {
                    // Wrapped in an exception only so LogException can record it; nothing is
                    // thrown, and the workflow continues.
                    LogException(new ArgumentOutOfRangeException(error));
                }
            }
            catch (Exception ex) {
                // Unlike ReplaceText and ValidateText, this activity logs and swallows the
                // exception, so a failed lookup never faults the workflow.
                LogException(ex);
            }
            finally {
                this.ExecutionContext = null;
            }
            return ActivityExecutionStatus.Closed;
        }
        
        /// <summary>
        /// Uses Type.GetProperty, which matches only public properties and is case-sensitive:
        /// "Email" is found, but "email" is not. Group collections become names joined by
        /// semicolons, null becomes "", and any other value is converted with ToString.
        /// </summary>
        static string GetPropertyValue(SPUser user, string propertyName) {
            var property = typeof(SPUser).GetProperty(propertyName);
            if (property != null) {
                var value = property.GetValue(user, null);
                if (value is SPGroupCollection) {
                    var result = new StringBuilder();
                    foreach (SPGroup group in (SPGroupCollection)value) {
                        // The separator is written only before the second and later names, so two
                        // groups give "A;B" with no trailing ';', and an empty collection gives
                        // "".
                        if (result.Length > 0) {
                            result.Append(";");
                        }
                        result.Append(group.Name);
                    }
                    return result.ToString();
                }
                else {
                    if( value == null ){
                        // Null is mapped to an empty string, so a property with no value still
                        // writes a value rather than throwing.
                        return "";
                    }
                    return value.ToString();
                }
            }
            else {
                // Thrown for an unknown property name; the caller's inner catch turns it into the
                // logged "Could not find property" message.
                throw new Exception(string.Format("Could not find property named \"{0}\"", propertyName));
            }
        }

        [DebuggerNonUserCode]
        private void InitializeComponent() {
            this.Name = "LookupUserInfo";
        }
    }
}
