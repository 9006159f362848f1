/*
 * Abstract base for timer jobs bound to the Central Administration web application, with static
 * helpers that manage those jobs by EJobType. Each helper maps the enum to a fresh subclass
 * instance through GetJobFromEnum, in most cases only to learn its name. It then looks up the
 * registered definition by that name among the Central Administration job definitions. Create
 * deletes any existing definition before registering a new one with the subclass's schedule, so
 * re-creating a job resets its schedule. Most helpers run under elevated privileges, but IsDefined
 * does not elevate on its own.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.CA.WLM.Jobs
{
    public abstract class CentralAdminJob : SPJobDefinition
    {
        /// <summary>
        /// Each subclass supplies its own timing, and Create assigns the result before the first
        /// Update.
        /// </summary>
        internal abstract SPSchedule CreateSchedule();

        /// <summary>
        /// No server is given and the lock type is Job, so SharePoint runs each scheduled
        /// occurrence on one server only.
        /// </summary>
        public CentralAdminJob(string jobName)
            : base(
                jobName, SPAdministrationWebApplication.Local, null,
                SPJobLockType.Job)
        {
                
        }

        internal static void Create(EJobType jobType)
        {
            SPSecurity.RunWithElevatedPrivileges(
                delegate()
                {
                    Delete(jobType);
                    CentralAdminJob job = GetJobFromEnum(jobType);
                    job.Schedule = job.CreateSchedule();
                    job.Update();
                });
        }

        internal static void RecreateIfNotExist(EJobType jobType)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    // The job is created only when no definition with its name exists, so an
                    // existing schedule is kept.
                    if (!IsDefined(jobType))
                    {
                        Create(jobType);
                    }
                });
        }

        /// <summary>
        /// Unlike IsDefined, this scans RunningJobs, so it returns true only while an instance of
        /// the job is actually running, not merely while it is registered.
        /// </summary>
        internal static bool IsExist(EJobType jobType)
        {
            bool result = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                string jobName = GetJobFromEnum(jobType).Name;

                if (!string.IsNullOrEmpty(jobName))
                {
                    foreach (SPRunningJob job in SPAdministrationWebApplication.Local.RunningJobs)
                    {
                        if (job.JobDefinition.Name == jobName)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            });

            return result;
        }

        internal static bool IsDefined(EJobType jobType)
        {
            return GetJobByName(GetJobFromEnum(jobType).Name) != null;
        }

        internal static void Delete(EJobType jobType)
        {
            SPSecurity.RunWithElevatedPrivileges(
                delegate()
                {
                    SPJobDefinition job = GetJobByName(GetJobFromEnum(jobType).Name);
                    if (job != null)
                    {
                        job.Delete();
                    }
                });
        }

        internal static void RunNow(EJobType jobType)
        {
            SPSecurity.RunWithElevatedPrivileges(
                delegate()
                {
                    SPJobDefinition job = GetJobByName(GetJobFromEnum(jobType).Name);
                    if (job != null)
                    {
                        job.RunNow();
                    }
                });
        }

        /// <summary>
        /// Switches a defined job on or off (the feature's activation and deactivation); an undefined job is left alone.
        /// </summary>
        internal static void EnableJob(EJobType jobType, bool enable = true)
        {
            SPSecurity.RunWithElevatedPrivileges(
                delegate()
                {
                    SPJobDefinition job = GetJobByName(GetJobFromEnum(jobType).Name);
                    if (job != null)
                    {
                        // IsDisabled is set to the inverse of enable and saved by Update.
                        job.IsDisabled = !enable;
                        job.Update();
                    }
                });
        }

        internal static void DisableJob(EJobType jobType)
        {
            EnableJob(jobType, false);
        }

        /// <summary>
        /// Each call builds a new instance, and an enum value with no case here throws
        /// ArgumentNullException.
        /// </summary>
        private static CentralAdminJob GetJobFromEnum(EJobType jobType)
        {
            CentralAdminJob job = null;
            switch (jobType)
            {
                case EJobType.Subscription:
                    job = new SubscriptionJob(); 
                    break;
                case EJobType.Notification:
                    job = new NotificationJob();
                    break;
                case EJobType.OneLicense:
                    job = new OneLicenseJob();
                    break;
                case EJobType.NewVersionNotification:
                    job = new NewVersionNotificationJob();
                    break;
            }

            if (job == null)
            {
                throw new ArgumentNullException("Invalid Timer Job Type");
            }

            return job;
        }

        /// <summary>
        /// Scans the job definitions in order: the first name match wins, and null means no such
        /// job is registered. An empty name throws through the checker.
        /// </summary>
        private static SPJobDefinition GetJobByName(string jobName)
        {
            Helpers.Checker.TestArgumentStringNullOrEmpty(jobName, "Central Admib Job Name");
            SPJobDefinitionCollection jobs = SPAdministrationWebApplication.Local.JobDefinitions;
            SPJobDefinition result = null;
            foreach (SPJobDefinition job in jobs)
            {
                if (job.Name == jobName)
                {
                    result = job;
                    break;
                }
            }

            return result;
        }
    }
}
