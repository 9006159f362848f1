/*
 * Daily timer job that, when the activation server is reachable, pulls license keys from the
 * licensing server and then refreshes the cached install dates of installed products. Each step
 * has its own try block and its own reachability check, so a failure in the first step is traced
 * and the second still runs.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Rhino.Licensing;
using Prirador.CA.WLM.Helpers;
using Prirador.CA.WLM.Reports;
using Prirador.Licensing.Helpers;

namespace Prirador.CA.WLM.Jobs
{
    public class SubscriptionJob : CentralAdminJob
    {
        public override string DisplayName
        {
            get
            {
                return "Prirador Subscription Timer Job";
            }
        }

        public override string Description
        {
            get
            {
                return "This timer job updates information about Prirador products subscription statuses, based on sales records. Need Internet connection.";
            }
        }


        public SubscriptionJob()
            :base("PriradorSubscriptionJob")
        {
        }

        public override void Execute(Guid targetInstanceId)
        {
            base.Execute(targetInstanceId);
            try
            {
                if (ActivationClient.IsActivationServerReachable())
                {
                    KeyManagement.GetKeysFromLicensingServer();
                }
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(string.Format("{0}: {1}", Name, ex.ToString()));
            }
            try
            {
                if (ActivationClient.IsActivationServerReachable())
                {
                    Utilities.UpdatePriradorProductInstallDateCache();
                }
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(string.Format("{0} : {1}", Name, ex.ToString()));
            }
        }

        internal override SPSchedule CreateSchedule()
        {
            // Runs once a day, in a window from 23:55:00 to 23:56:15.
            return new SPDailySchedule()
                {
                    BeginHour = 23, BeginMinute = 55, BeginSecond = 0, EndSecond = 15, EndMinute = 56, EndHour = 23
                };
        }
    }
}
