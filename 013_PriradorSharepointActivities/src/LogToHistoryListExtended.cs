/*
 * Writes a possibly long message to the workflow history in pieces. After the license check,
 * Execute cuts Message into chunks of at most 255 characters with SplitStringByChunks and logs
 * each chunk in order as a separate comment; a null or empty message logs nothing. Failures are
 * logged and rethrown, and the activity returns Closed itself instead of deferring to the base
 * class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using Prirador.Sharepoint.Activities;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public  class LogToHistoryListExtended : BaseSharepointActivity
    {
        #region Designer generated code

        [System.Diagnostics.DebuggerNonUserCode()]
        private void InitializeComponent()
        {
            this.Name = "LogToHistoryExtended";
        }

        #endregion

        #region Public Dependency Properties
        public static readonly DependencyProperty __ContextProperty =
            DependencyProperty.Register(
                "__Context", typeof (WorkflowContext), typeof (LogToHistoryListExtended));

        [DescriptionAttribute("Current SharePoint Site")]
        [BrowsableAttribute(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
        [ValidationOptionAttribute(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get { return (WorkflowContext) GetValue(__ContextProperty); }
            set { SetValue(__ContextProperty, value); }
        }

        /// <summary>
        /// Logged verbatim; Execute applies no ProcessStringField expansion to this text.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(
                "Message", typeof (String), typeof (LogToHistoryListExtended));

        [DescriptionAttribute("History message logged by this action")]
        [BrowsableAttribute(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
        [ValidationOptionAttribute(ValidationOption.Required)]
        public String Message
        {
            get { return (String) GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        #endregion

        #region Public Methods

        public LogToHistoryListExtended()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // A failed license check closes the activity without logging the message.
            VLicense l = new VLicense();
            if (!l.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
           
            try{
                if (!string.IsNullOrEmpty(this.Message))
                {
                    // Example: a 600-character message is logged as three entries of 255, 255 and
                    // 90 characters, in that order.
                    foreach (string line in SplitStringByChunks(this.Message, 255))
                        this.LogComment(line);
                }
            }
            catch (Exception ex)
            {
                this.LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            return ActivityExecutionStatus.Closed;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Split a string into chunks of the specified maximum length.
        /// </summary>
        /// <param name="str">The string to split into chunks.</param>
        /// <param name="maxChunkSize">The maximum number of characters per chunk.</param>
        /// <returns>An enumerable collection of string chunks.</returns>
        private IEnumerable<string> SplitStringByChunks(string str, int maxChunkSize)
        {
            // Each step takes maxChunkSize characters or whatever remains, whichever is smaller,
            // and the iterator is lazy, so chunks are produced as the caller's foreach asks for
            // them. maxChunkSize must be positive, since with zero the index never advances.
            for (int index = 0; index < str.Length; index += maxChunkSize)
                yield return str.Substring(index, Math.Min(maxChunkSize, str.Length - index));
        }

        #endregion

    }
}
