// Written from its callers (PivotViewReceiver deletes it by name; CacheHelper.SaveSetings registers it): the cache timer
// job. Each run rebuilds the collection of every web part whose cache is enabled and due (its next run, from its schedule or
// the cache manager's Rebuild, has come), in every site of the web application.
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.PivotView.Helpers;

namespace Prirador.SharePoint.PivotView
{
    public class PivotCacheJob : SPJobDefinition
    {
        public const string JobName = "PriradorPivotCacheSettingsJobId";

        public PivotCacheJob() { }

        public PivotCacheJob(SPWebApplication app) : base(JobName, app, null, SPJobLockType.Job) { Title = "Prirador PivotView cache"; }

        /// <summary>Registers the job with the web application once.</summary>
        public static void Ensure(SPWebApplication app)
        {
            if (!app.JobDefinitions.Cast<SPJobDefinition>().Any(j => j.Name == JobName)) new PivotCacheJob(app).Update();
        }

        public override void Execute(Guid targetInstanceId)
        {
            foreach (SPSite site in WebApplication.Sites)
                foreach (var cache in CacheHelper.GetList(site.RootWeb).Where(c => c.Enabled && c.NextRuntime != DateTime.MinValue && c.NextRuntime <= DateTime.Now))
                    CacheHelper.Rebuild(site.RootWeb, cache.WebPartId, cache.WebPartPageUrl);
        }
    }
}
