/*
 * Holds a schedule's id, enabled flag, run-as user and next run time, and runs the derived job's
 * Execute. Run calls it unconditionally, while RunIfDue calls it only when IsDue allows. After a
 * run, the derived job calls RunElevated, which loads the schedule by TimerId with elevated
 * privileges, records success or failure and the end time, moves the start date on for repeating
 * timers, and saves it.
 */
namespace Prirador.SharePoint.WorkflowScheduler.Schedules.Base
{
    using System;
    using Microsoft.SharePoint;
    using Prirador.SharePoint.WorkflowScheduler.Helpers;
    using Prirador.SharePoint.WorkflowScheduler.Model;

    internal abstract class TimerJobBase
    {
        private int timerId;
        private bool isEnabled;
        private string runAsUser;
        private DateTime nextRunTime;
        internal int TimerId
        {
            get
            {
                return this.timerId;
            }
            set
            {
                this.timerId = value;
            }
        }

        internal bool IsEnabled
        {
            get
            {
                return this.isEnabled;
            }
            set
            {
                this.isEnabled = value;
            }
        }

        internal string RunAsUser
        {
            get
            {
                return this.runAsUser;
            }
            set
            {
                this.runAsUser = value;
            }
        }

        internal DateTime NextRunTime
        {
            get
            {
                return this.nextRunTime;
            }
            set
            {
                this.nextRunTime = value;
            }
        }

        protected abstract void Execute(Guid siteID);
        internal void Run(Guid siteID)
        {
            this.Execute(siteID);
        }

        internal void RunIfDue(Guid siteID)
        {
            if (this.IsDue())
            {
                this.Execute(siteID);
            }
        }

        protected void RunElevated(SPSite site, bool hasError)
        {
            ElevatedRunner runner = new ElevatedRunner();
            runner.Site = site;
            runner.HasError = hasError;
            runner.Owner = this;
            SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(runner.ExecuteElevated));
        }

        /// <summary>
        /// True only when NextRunTime is set, lies in the past and the job is enabled. A
        /// NextRunTime left at its default, DateTime.MinValue, counts as never scheduled, so the
        /// result is false even for an enabled job. One set to an hour ago with IsEnabled true
        /// gives true.
        /// </summary>
        protected bool IsDue()
        {
            DateTime nextRunTime = this.NextRunTime;
            if (DateTime.Compare(nextRunTime, new DateTime()) != 0 && DateTime.Compare(nextRunTime, DateTime.Now) < 0)
            {
                return this.IsEnabled;
            }
            return false;
        }

        /// <summary>
        /// Carries the site, error flag and owner into the parameterless delegate that
        /// SPSecurity.RunWithElevatedPrivileges expects.
        /// </summary>
        private sealed class ElevatedRunner
        {
            public TimerJobBase Owner;
            public SPSite Site;
            public bool HasError;

            public void ExecuteElevated()
            {
                ScheduleRepository repository = new ScheduleRepository(this.Site);
                WorkflowSchedule schedule = repository.GetSchedule(this.Owner.TimerId);
                if (this.HasError)
                {
                    // A failed run disables the schedule and shows the localized error text in red
                    // in RecurrenceRule; a success leaves IsEnabled unchanged.
                    schedule.RecurrenceRule = string.Format("<span style='color:Red;'>{0}</span>", ResourceHelper.GetLocalizedString("ErrorOccurred"));
                    schedule.IsEnabled = false;
                }
                else
                {
                    schedule.RecurrenceRule = string.Format("<span style='color:Green;'>{0}</span>", ResourceHelper.GetLocalizedString("Success"));
                }
                schedule.EndDate = DateTime.Now;
                // For a one-time timer StartDate is left as it was; otherwise the next run is
                // computed from the end time just set.
                if (schedule.Timer.TimerType != TimerType.OneTime)
                {
                    schedule.StartDate = schedule.Timer.GetNextRunTime(schedule.EndDate);
                }
                repository.SaveSchedule(schedule);
            }
        }
    }
}
