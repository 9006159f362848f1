/*
 * Pulls one numeric part out of a DateTime and writes it as a double to OutputNumber, with Mode
 * choosing the part. After a license check, Execute switches on Mode: values 0 to 9 select year,
 * month, day, hour, minute, second, ticks, day of week, day of year or a seven-day block count.
 * The base-class ExecutionContext is set only for the duration of the switch. Exceptions are
 * logged and rethrown.
 */
using System;
using System.Web;
using System.Web.Services;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities
{
    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class ConvertDateTimeToNumber : BaseSharepointActivity
    {
        public ConvertDateTimeToNumber()
        {
            this.InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ConvertDateTimeToNumber";
        }

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ConvertDateTimeToNumber));
        [ValidationOption(ValidationOption.Required), BrowsableAttribute(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DescriptionAttribute("Current SharePoint Site")]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ConvertDateTimeToNumber.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.ConvertDateTimeToNumber.__ContextProperty, value);
            }
        }

        /// <summary>
        /// A DateTime value, so the workflow never passes null here. Every property of it read
        /// below is a plain calendar field with no time-zone conversion.
        /// </summary>
        public static readonly DependencyProperty InputDateTimeProperty = DependencyProperty.Register("InputDateTime", typeof(DateTime), typeof(ConvertDateTimeToNumber));

        /// <summary>
        /// InputDateTime
        /// </summary>
        [ValidationOption(ValidationOption.Required),
        Browsable(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
        Description("The input date time")]
        public DateTime InputDateTime
        {
            get
            {
                return ((DateTime)(base.GetValue(ConvertDateTimeToNumber.InputDateTimeProperty)));
            }
            set
            {
                base.SetValue(ConvertDateTimeToNumber.InputDateTimeProperty, value);
            }
        }

        /// <summary>
        /// Typed as double so that every mode, including the 64-bit tick count, fits one output
        /// type.
        /// </summary>
        public static readonly DependencyProperty OutputNumberProperty = DependencyProperty.Register("OutputNumber", typeof(double), typeof(ConvertDateTimeToNumber));

        /// <summary>
        /// Output Number
        /// </summary>
        [ValidationOption(ValidationOption.Required),
        Browsable(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
        Description("Output Number")]
        public double OutputNumber
        {
            get
            {
                return ((double)(base.GetValue(ConvertDateTimeToNumber.OutputNumberProperty)));
            }
            set
            {
                base.SetValue(ConvertDateTimeToNumber.OutputNumberProperty, value);
            }
        }

        /// <summary>
        /// The metadata default of 0 means an activity with no Mode set returns the year.
        /// </summary>
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register("Mode", typeof(int), typeof(ConvertDateTimeToNumber), new System.Workflow.ComponentModel.PropertyMetadata(((System.Int32)(0))));

        /// <summary>
        /// Mode
        /// </summary>
        [ValidationOption(ValidationOption.Required),
        Browsable(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
        Description("Mode")]
        public int Mode
        {
            get
            {
                return ((int)(base.GetValue(ConvertDateTimeToNumber.ModeProperty)));
            }
            set
            {
                base.SetValue(ConvertDateTimeToNumber.ModeProperty, value);
            }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense lic = new VLicense();
            // A failed check closes the activity without running the switch, so OutputNumber is
            // left unchanged.
            if (!lic.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                // Cleared again in the finally block, so the reference is held only during this
                // call, whether the switch succeeds or throws.
                this.ExecutionContext = executionContext;
                //... The Activity Logic ... 
                switch (this.Mode)
                {
                    // A Mode outside 0 to 9 matches no case. No exception is raised and
                    // OutputNumber keeps its previous value.
                    case 0: //Year
                        OutputNumber = InputDateTime.Year;
                        break;
                    case 1: //Month
                        OutputNumber = InputDateTime.Month;
                        break;
                    case 2: //Day
                        OutputNumber = InputDateTime.Day;
                        break;
                    case 3: //Hour
                        OutputNumber = InputDateTime.Hour;
                        break;
                    case 4: //Minute
                        OutputNumber = InputDateTime.Minute;
                        break;
                    case 5: //Second
                        OutputNumber = InputDateTime.Second;
                        break;
                    case 6: //Ticks
                        // Ticks is a long, and a double holds whole numbers exactly only up to
                        // 2^53. Tick counts for current-era dates are far above that, so the
                        // lowest digits may be rounded.
                        OutputNumber = InputDateTime.Ticks;
                        break;
                    case 7: //DayOfWeek
                        // The enum cast gives Sunday as 0 through Saturday as 6.
                        OutputNumber = (int)InputDateTime.DayOfWeek;
                        break;
                    case 8: //DayOfYear
                        OutputNumber = InputDateTime.DayOfYear;
                        break;
                    // Results run from 1 to 53. Day 365 gives (364 / 7) + 1 = 53, and in a leap
                    // year day 366 also gives 53.
                    case 9: //Week of year
                        // Integer division counts seven-day blocks from 1 January rather than
                        // calendar weeks: days 1 to 7 give 1, day 8 gives 2 and day 32 (1 February)
                        // gives 5.
                        OutputNumber = ((InputDateTime.DayOfYear - 1) / 7) + 1;
                        break;
                }
            }
            catch (Exception ex)
            {
                this.LogException(ex);
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }

            return ActivityExecutionStatus.Closed;
        }
    }
}
