/*
 * Base class for SharePoint workflow activities that writes entries to the workflow history list
 * through the ISharePointService it gets from ExecutionContext. The static constructor installs a
 * process-wide server certificate check the first time the type is used. ExecutionContext must be
 * assigned before any instance logging method or ProcessStringField is called, because each one
 * reads its service from it.
 */
using System;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.CodeDom;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using ZaltaVex.Licensing.v3;

namespace Prirador.Sharepoint.Activities
{
    public class BaseSharepointActivity : Activity
    {
        #region Init

        /// <summary>
        /// Runs once per AppDomain. The handler joins ServicePointManager's callback chain, so it
        /// applies to every HTTPS connection the process makes, not only those made by activities.
        /// </summary>
        static BaseSharepointActivity()
        {
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateServerCertificate);
        }

        /// <summary>
        /// Accepts a certificate only when SslPolicyErrors is None. For example, a name mismatch or
        /// an untrusted chain makes the connection fail.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public BaseSharepointActivity()
          : base()
        {
        }

        public BaseSharepointActivity(string name)
          : base(name)
        {
        }

        private ActivityExecutionContext _exeContext;

        public ActivityExecutionContext ExecutionContext
        {
            get { return _exeContext; }
            set { _exeContext = value; }
        }

        #endregion

        #region Event logging

        /// <summary>
        /// Writes the exception's full ToString text as a WorkflowError entry, with the activity's
        /// type name as the outcome. A null exception is ignored. Any failure, including an unset
        /// ExecutionContext, is swallowed and the caller continues.
        /// </summary>
        protected void LogException(Exception e)
        {
            if (e == null)
                return;
            try
            {
                ISharePointService service = ExecutionContext.GetService(typeof(ISharePointService)) as ISharePointService;
                if (service != null)
                    service.LogToHistoryList(WorkflowInstanceId, SPWorkflowHistoryEventType.WorkflowError, 0, TimeSpan.MinValue, GetType().Name, e.ToString(), "");
            }
            catch { }
        }

        /// <summary>
        /// A null message throws ArgumentNullException before anything is written, but errors
        /// raised while logging are swallowed.
        /// </summary>
        protected void LogErrorMessage(string errorMessage)
        {
            if (errorMessage == null)
            {
                throw new ArgumentNullException("errorMessage");
            }
            try
            {

                ISharePointService service = ExecutionContext.GetService(typeof(ISharePointService)) as ISharePointService;
                if (service != null)
                    service.LogToHistoryList(WorkflowInstanceId, SPWorkflowHistoryEventType.WorkflowError, 0, TimeSpan.MinValue, GetType().Name, errorMessage, "");
            }
            catch { }
        }

        /// <summary>
        /// Logs a WorkflowCompleted entry. There is no try/catch here, so a failing service call or
        /// an unset ExecutionContext propagates to the caller.
        /// </summary>
        protected void LogResultMessage(string resultMessage)
        {
            if (resultMessage == null)
            {
                throw new ArgumentNullException("resultMessage");
            }
            ISharePointService service = ExecutionContext.GetService(typeof(ISharePointService)) as ISharePointService;
            if (service != null)
                service.LogToHistoryList(WorkflowInstanceId, SPWorkflowHistoryEventType.WorkflowCompleted, 0, TimeSpan.MinValue, GetType().Name, resultMessage, "");

        }

        /// <summary>
        /// Writes the same WorkflowComment entry as LogComment, but ignores null and swallows
        /// failures. LogComment throws on null and lets failures propagate.
        /// </summary>
        internal void LogInfoMessage(string infoMessage)
        {
            if (infoMessage == null)
                return;
            try
            {
                ISharePointService service = ExecutionContext.GetService(typeof(ISharePointService)) as ISharePointService;
                if (service != null)
                    service.LogToHistoryList(WorkflowInstanceId, SPWorkflowHistoryEventType.WorkflowComment, 0, TimeSpan.MinValue, GetType().Name, infoMessage, "");
            }
            catch { }
        }

        protected void LogComment(string comment)
        {
            if (comment == null)
            {
                throw new ArgumentNullException("comment");
            }
            ISharePointService service = ExecutionContext.GetService(typeof(ISharePointService)) as ISharePointService;
            if (service != null)
                service.LogToHistoryList(WorkflowInstanceId, SPWorkflowHistoryEventType.WorkflowComment, 0, TimeSpan.MinValue, GetType().Name, comment, "");

        }

        /// <summary>
        /// Static variant for callers without an activity instance: the context and instance id are
        /// passed in. The outcome text is the fixed "Error" rather than the type name, and nothing
        /// is written when the context has no ISharePointService.
        /// </summary>
        internal static void LogErrorToInstance(ActivityExecutionContext context, Guid workflowInstanceId, string errorMessage)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            if (errorMessage == null)
                throw new ArgumentNullException("errorMessage");
            ISharePointService service = (context.GetService(typeof(ISharePointService)) as ISharePointService);
            if (service != null)
                service.LogToHistoryList(workflowInstanceId, SPWorkflowHistoryEventType.WorkflowError, 0, TimeSpan.MinValue, "Error", errorMessage, "");
        }

        #endregion

        /// <summary>
        /// Passes the current ExecutionContext to SharePointWorkflowHelpers.EmptyIfNull, so
        /// ExecutionContext must be set here too.
        /// </summary>
        protected string ProcessStringField(string str)
        {
            return SharePointWorkflowHelpers.EmptyIfNull(ExecutionContext, str);
        }
    }
}
