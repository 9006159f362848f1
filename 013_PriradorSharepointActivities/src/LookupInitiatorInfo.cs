/*
 * Reads one named property of the user who started the workflow and writes it, as text, into a
 * bound string variable. Execute checks the licence, keeps the execution context on the base class
 * while DoLookupInitiatorInfo runs, and clears it afterwards. The lookup takes the originator from
 * the bound activation properties and finds the property on SPUser by reflection, using the
 * UserProperty name. It then converts the value: a group collection becomes a semicolon-separated
 * list of group names, null becomes an empty string, and anything else uses ToString.
 */
namespace Prirador.Sharepoint.Activities
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using Microsoft.SharePoint.WorkflowActions;
    using System.Web;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Workflow;
    using System.Security.Principal;
    using System.Text;
    using System.Reflection;

    /// <summary>
    /// Retrieves the initiator info for the current item
    /// </summary>
    public class LookupInitiatorInfo: BaseSharepointActivity
    {
        public LookupInitiatorInfo()
        {
            this.InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var license = new VLicense();
            // A failed licence check closes the activity at once, leaving PropertyValueVariable
            // untouched.
            if (!license.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;

            try
            {
                ExecutionContext = executionContext;
                this.DoLookupInitiatorInfo();
            }
            catch (Exception ex)
            {
                // Failures are traced and logged, then rethrown so the workflow faults rather than
                // continuing with a stale output value.
                Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }

        private void DoLookupInitiatorInfo()
        {
            // Both guards fail fast with an ArgumentNullException that names the missing piece,
            // because the reflection call below needs a real SPUser instance to read from.
            if (__ActivationProperties == null)
                throw new ArgumentNullException("__ActivationProperties");

            if (__ActivationProperties.OriginatorUser == null)
                throw new ArgumentNullException("__ActivationProperties.OriginatorUser");

            var userInitiator = __ActivationProperties.OriginatorUser;
            // Type.GetProperty matches the public property name exactly, including case. For
            // example, "Email" resolves, while "email" returns null and ends in the exception
            // thrown by the else branch.
            PropertyInfo currentProperty = typeof(SPUser).GetProperty(UserProperty);

            if (currentProperty != null)
            {
                var retVal = currentProperty.GetValue(userInitiator, null);
                // A group collection is flattened to its group names rather than converted with
                // ToString. For groups "Owners" and "Members" the result is "Owners;Members", and
                // an empty collection yields "".
                if (retVal is SPGroupCollection)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (SPGroup g in (SPGroupCollection)retVal)
                    {
                        // The separator is written only before the second and later names, so the
                        // result never has a leading or trailing semicolon.
                        if (sb.Length > 0)
                        {
                            sb.Append(";");
                        }
                        sb.Append(g.Name);
                    }
                    PropertyValueVariable = sb.ToString();
                }
                else
                    PropertyValueVariable = (retVal == null ? "" : retVal.ToString());
            }
            else
                throw new Exception(string.Format("Could not find property named \"{0}\"", UserProperty));
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "LookupInitiatorInfo";
        }

        #region Dependency Properties

        /// <summary>
        /// Bound by the workflow to its activation data; its OriginatorUser is the user whose
        /// property is read.
        /// </summary>
        public static DependencyProperty __ActivationPropertiesProperty = DependencyProperty.Register("__ActivationProperties", typeof(SPWorkflowActivationProperties), typeof(LookupInitiatorInfo));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("ActivationProperties")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public SPWorkflowActivationProperties __ActivationProperties
        {
            get
            {
                return ((SPWorkflowActivationProperties)(this.GetValue(__ActivationPropertiesProperty)));
            }
            set
            {
                this.SetValue(__ActivationPropertiesProperty, value);
            }
        }

        public static DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(LookupInitiatorInfo));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Context")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(this.GetValue(__ContextProperty)));
            }
            set
            {
                this.SetValue(__ContextProperty, value);
            }
        }

        public static DependencyProperty PropertyValueVariableProperty = DependencyProperty.Register("PropertyValueVariable", typeof(System.String), typeof(LookupInitiatorInfo));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("PropertyValueVariable")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string PropertyValueVariable
        {
            get
            {
                return ((string)(this.GetValue(PropertyValueVariableProperty)));
            }
            set
            {
                this.SetValue(PropertyValueVariableProperty, value);
            }
        }

        /// <summary>
        /// Holds the case-sensitive name of a public SPUser property, such as Email or Groups. The
        /// name is resolved by reflection at run time, so a misspelt name is only detected when the
        /// activity executes.
        /// </summary>
        public static DependencyProperty UserPropertyProperty = DependencyProperty.Register("UserProperty", typeof(System.String), typeof(LookupInitiatorInfo));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("UserProperty")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string UserProperty
        {
            get
            {
                return ((string)(this.GetValue(UserPropertyProperty)));
            }
            set
            {
                this.SetValue(UserPropertyProperty, value);
            }
        }

        #endregion
    }
}
