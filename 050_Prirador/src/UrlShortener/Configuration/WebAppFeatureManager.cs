/*
 * Queues web application URLs for turning the feature whose id is Constants.HttpModuleFietureId
 * off or on, then applies them in one pass. Callers add URLs through the two Add methods and then
 * call Run. Run handles every deactivation before any activation, so a URL queued in both lists
 * ends with the feature active. Each URL is resolved with SPWebApplication.Lookup. The feature is
 * removed only if present and added only if absent, so running the same queue twice changes
 * nothing more.
 */
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using Prirador.UrlShortener.Helpers;

namespace Prirador.UrlShortener.Configuration
{
    internal class WebAppFeatureManager
    {
        /// <summary>
        /// A fresh Guid is parsed from the constant string on every access.
        /// </summary>
        private Guid FeatureId { get { return new Guid(Constants.HttpModuleFietureId); } }
        private SPWebApplication _app;
        private List<string> webAppUrlForDeactivate;
        private List<string> webAppUrlForActivate;

        internal WebAppFeatureManager()
        {
            webAppUrlForActivate = new List<string>();
            webAppUrlForDeactivate = new List<string>();
        }

        internal void AddWebAppUrlForDeactivate(string url)
        {
            // Null or empty URLs are dropped without notice, so they never reach Uri construction
            // in Run.
            if (!string.IsNullOrEmpty(url))
            {
                this.webAppUrlForDeactivate.Add(url);
            }
        }

        internal void AddWebAppUrlForActivate(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                this.webAppUrlForActivate.Add(url);
            }
        }

        internal void Run()
        {
            // Deactivation runs first, so a URL queued for both ends with the feature added back.
            DeactivateFeatures();
            ActivateFeatures();
        }

        private void ActivateFeatures()
        {
            if (webAppUrlForActivate.Count > 0)
            {
                foreach (string url in webAppUrlForActivate)
                {
                    var app = SPWebApplication.Lookup(new Uri(url));
                    ActivateFeature(app);
                }
            }
        }

        private void DeactivateFeatures()
        {
            if (webAppUrlForDeactivate.Count > 0)
            {
                foreach (string url in webAppUrlForDeactivate)
                {
                    var app = SPWebApplication.Lookup(new Uri(url));
                    DeactivateFeature(app);
                }
            }
        }

        private void DeactivateFeature(SPWebApplication app)
        {
            if (app.Features[FeatureId] != null)
            {
                // The second argument forces the removal.
                app.Features.Remove(FeatureId, true);
            }
        }

        private void ActivateFeature(SPWebApplication app)
        {
            if (app.Features[FeatureId]==null)
            {
                app.Features.Add(FeatureId, true);
            }
        }
    }
}
