using System.Collections.Generic;
using Microsoft.SharePoint;
using Prirador.SharePoint.TaggingFeature;

namespace Prirador.SharePoint
{
    /// <summary>
    /// The Tagging feature's page helpers (in no folder; written from their callers): the licence state the pages show a
    /// banner for, and the breadcrumb path of a web.
    /// </summary>
    public class PriradorHelper
    {
        /// <summary>The parts of a breadcrumb segment.</summary>
        public enum LinkPart { Url = 0, Text = 1 }

        /// <summary>True when the product's licence validates (the callers show the expired banner otherwise).</summary>
        public static bool IsTrial() { return new VLicense().CheckLicense(); }

        /// <summary>The web and its parents, nearest first: each a { url, title } pair.</summary>
        public List<string[]> GetPathFromCurrentWeb(SPWeb web)
        {
            var path = new List<string[]>();
            for (var current = web; current != null; current = current.ParentWeb)
                path.Add(new[] { current.Url, current.Title });
            return path;
        }
    }
}
