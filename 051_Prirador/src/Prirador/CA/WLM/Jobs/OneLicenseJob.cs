/*
 * Weekly timer job that refreshes each farm server's license subscription from the licensing
 * service, using the key stored for that server.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Rhino.Licensing;
using Prirador.CA.WLM.Helpers;
using Prirador.CA.WLM.Model;
using Prirador.Licensing.Helpers;

namespace Prirador.CA.WLM.Jobs
{
    public class OneLicenseJob : CentralAdminJob
    {
        public override string DisplayName
        {
            get
            {
                return "Prirador ONE License Timer Job";
            }
        }

        public override string Description
        {
            get
            {
                return "Description";
            }
        }


        public OneLicenseJob()
            :base("PriradorOneLicenseJob")
        {
        }

        internal override SPSchedule CreateSchedule()
        {
            // Runs once a week, in the Friday 22:00 to 23:00 window.
            return new SPWeeklySchedule()
                {
                    BeginDayOfWeek = DayOfWeek.Friday,
                    BeginHour = 22,
                    EndHour = 23,
                    EndDayOfWeek = DayOfWeek.Friday
                };
        }

        public override void Execute(Guid targetInstanceId)
        {
            base.Execute(targetInstanceId);
            // All work is skipped when the activation server is unreachable, which leaves existing
            // subscriptions as they are.
            if (ActivationClient.IsActivationServerReachable())
            {
                // One try block wraps the whole loop, so an exception on one server is traced and
                // the remaining servers are not processed in that run.
                try
                {
                    foreach (SPServer server in SPFarm.Local.Servers)
                    {
                        WLMKeyModel keyModel = KeyManagement.GetKey(server);
                        // Servers without a stored key are skipped.
                        if (keyModel != null)
                        {
                            SubscriptionManager license = new SubscriptionManager(keyModel.Key, server);
                            // The server's current subscription is removed before TryGet(false) is
                            // called on the manager built from the key.
                            SubscriptionManager.RemoveSubscriptionForServer(server);
                            license.TryGet(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace(string.Format("{0} : {1}", Name, ex.ToString()));
                }
            }
        }
    }
}
