/*
 * Checks what the configuration feature's receiver writes into the web.config of the host's web
 * application. Each test boots the host, which activates the feature, then inspects
 * WebConfigModifications and the resulting WebConfig XML. Removing the feature must take out every
 * entry it owns, and activating it at web scope must still reach the web application.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using SharePointHost;
using Xunit;

namespace Prirador.SharePoint.Config.Tests
{
    public class FeatureReceiverTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");

        [Fact]
        public void HostInstallWritesCalendarEntriesIntoWebConfig()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            var app = HostRuntime.Site.WebApplication;
            // The host records any failures from start-up, including feature activation, in
            // Errors.
            Assert.Empty(HostRuntime.Errors);
            Assert.Equal(4, app.WebConfigModifications.Count(m => m.Owner == "Prirador.Calendar"));
            Assert.NotNull(app.WebConfig.SelectSingleNode("configuration/system.web/httpHandlers/add[@path='ScriptResource.axd']"));
            var provider = app.WebConfig.SelectSingleNode("configuration/prirador.license/licenseProvider/providers/add");
            // The licence provider's storage folder must end in ISAPI, the calendar folder and a
            // literal trailing backslash.
            Assert.EndsWith(Path.Combine("ISAPI", "Prirador.Calendar") + "\\", provider.Attributes["storagePath"].Value);
        }

        [Fact]
        public void DeactivationRemovesEveryEntry()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            var feature = HostRuntime.Features.Single(f => f.ReceiverType == typeof(FeatureReceiver));
            HostRuntime.Site.Features.Remove(feature.Id);
            var app = HostRuntime.Site.WebApplication;
            Assert.DoesNotContain(app.WebConfigModifications, m => m.Owner == "Prirador.Calendar");
            Assert.Null(app.WebConfig.SelectSingleNode("configuration/prirador.license"));
            Assert.Null(app.WebConfig.SelectSingleNode("configuration/configSections/sectionGroup[@name='prirador.license']"));
        }

        [Fact]
        public void WebScopedActivationFindsTheWebApplicationThroughItsSite()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            var feature = HostRuntime.Features.Single(f => f.ReceiverType == typeof(FeatureReceiver));
            var app = HostRuntime.Site.WebApplication;
            HostRuntime.Site.Features.Remove(feature.Id);
            // Reactivating on the root web, so the receiver has to go from the web through its
            // site to reach the web application.
            HostRuntime.Site.RootWeb.Features.Add(feature);
            Assert.NotNull(app.WebConfig.SelectSingleNode("configuration/prirador.license"));
        }
    }
}
