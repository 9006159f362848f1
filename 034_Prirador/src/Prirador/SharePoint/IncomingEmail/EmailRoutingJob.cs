/*
 * Timer job that, on every scheduled run, passes its own web application to
 * EmailImporter.ProcessAllMailboxes.
 */
using System;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.IncomingEmail
{
    public class EmailRoutingJob : SPJobDefinition
    {
        public const string JobName = "Prirador_EmailRouting_Job";

        /// <summary>
        /// Persisted timer jobs need a parameterless constructor so SharePoint can rebuild them.
        /// </summary>
        public EmailRoutingJob()
        {
        }

        /// <summary>
        /// SPJobLockType.Job lets only one server run each occurrence, and the null server binds
        /// the job to no particular machine.
        /// </summary>
        public EmailRoutingJob(SPWebApplication webApplication)
            : base(JobName, webApplication, null, SPJobLockType.Job)
        {
        }

        public override void Execute(Guid targetInstanceId)
        {
            EmailImporter.ProcessAllMailboxes(WebApplication);
        }
    }
}
