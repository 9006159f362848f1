/*
 * Works out which culture and LCID to use for the current request and looks up localized strings
 * with them. GetLcid asks GetCulture for the web's supported UI culture that best matches the form
 * LCID and the browser's languages. When there is no match or no SharePoint context, it falls back
 * to the web language or the thread culture. NeutralCulture and GetTaskManagerString build on
 * GetLcid, and ParseCulture turns each language entry into a CultureInfo.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Globalization;

namespace Prirador.ResourceManager.Helpers
{
    class CultureHelper
    {

        /// <summary>
        /// Uses the web's locale when a SharePoint context exists, otherwise the thread's current
        /// culture; the result is a name such as en-US, not an LCID.
        /// </summary>
        internal static string GetCurrentLocaleName()
        {
            return SPContext.Current == null 
                ? CultureInfo.CurrentCulture.Name
                : (SPContext.Current.Web.Locale).Name;
        }

        /// <summary>
        /// Finds the supported UI culture of the web that best matches the user's languages
        /// </summary>
        /// <returns></returns>
        private static CultureInfo GetCulture()
        {
            if (SPContext.Current == null) return null;

            var supportedCultures = new List<CultureInfo>(SPContext.Current.Web.SupportedUICultures);
            var context = HttpContext.Current;
            if (context != null)
            {
                try
                {
                    // The form LCID is first in the list, so it wins over browser languages; a
                    // missing entry becomes an empty string rather than null, so ToString cannot
                    // fail on it.
                    var languages = new List<string>
                    {
                        (SPContext.Current.Web.ClientFormWebData["LCID"] ?? "").ToString()
                    };
                    if (context.Request.UserLanguages.Length != 0)
                    {
                        languages.AddRange(context.Request.UserLanguages);
                    }

                    foreach (string language in languages)
                    {
                        // Browser entries look like "de-DE;q=0.8"; splitting on ';' keeps only the
                        // tag in front of the quality weight.
                        string[] parts = language.Split(';');
                        // With no fallback given, an unknown tag turns into the thread's current
                        // culture, so the matching below still runs.
                        var targetCulture = ParseCulture(parts[0], null);

                        // Each language is tried in three steps; the first is an exact LCID match,
                        // e.g. requested de-DE against a supported de-DE.
                        var match = supportedCultures.FirstOrDefault(c => c.LCID == targetCulture.LCID);
                        if (match != null)
                        {
                            return match;
                        }

                        if (targetCulture.Parent != null)
                        {
                            // Second step: a supported culture with the same parent, e.g.
                            // requested de-AT matches supported de-DE because both have parent de.
                            match = supportedCultures
                                .Where(c => c.Parent != null)
                                .FirstOrDefault(c => c.Parent.LCID == targetCulture.Parent.LCID);
                            if (match != null)
                            {
                                return match;
                            }
                        }

                        // Third step: a supported culture whose parent is the requested culture,
                        // e.g. a neutral request de matches supported de-DE.
                        match = supportedCultures
                            .Where(c => c.Parent != null)
                            .FirstOrDefault(c => c.Parent.LCID == targetCulture.LCID);
                        if (match != null)
                        {
                            return match;
                        }
                    }
                }
                catch
                {
                    // Any failure while reading the request or parsing ends the search with null,
                    // so GetLcid uses its fallback.
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets current culture info for user
        /// </summary>
        /// <returns></returns>
        internal static uint GetLcid()
        {
            // Fallback order: the matched user culture, then the web's Language, then the thread
            // culture when there is no SharePoint context.
            var userCulture = GetCulture();
            if (userCulture != null)
            {
                return (uint)userCulture.LCID;
            }

            return SPContext.Current == null
                ? (uint)CultureInfo.CurrentCulture.LCID
                : SPContext.Current.Web.Language;
        }

        internal static CultureInfo NeutralCulture
        {
            get
            {
                // For a specific culture such as de-DE (1031), this yields the neutral de; for a
                // culture that is already neutral, the parent is the invariant culture.
                var culture = CultureInfo.GetCultureInfo((int)GetLcid());
                if (culture.Parent != null)
                    culture = culture.Parent;
                return culture;
            }
        }

        /// <summary>
        /// Get text resource by locale LCID
        /// </summary>
        /// <param name="text"></param>
        /// <param name="LCID"></param>
        /// <returns></returns>
        internal static string GetTaskManagerString(string text, uint? LCID = null)
        {
            if (LCID == null) LCID = GetLcid();
            var exp = string.Format("$Resources:Prirador.KanbanTaskManager,{0}", text);
            // Resolves the key from the resource file in the chosen language, e.g. a key with LCID
            // 1031 returns the German text.
            return SPUtility.GetLocalizedString(exp, "Prirador.KanbanTaskManager", LCID ?? 1033);
        }

        private static CultureInfo ParseCulture(string name, string fallbackName)
        {
            try
            {
                int lcid;
                // Numeric entries, such as the form LCID "1033", are read as LCIDs; all others are
                // read as names such as "en-US".
                if (int.TryParse(name, out lcid))
                {
                    return CultureInfo.GetCultureInfo(lcid);
                }
                return CultureInfo.GetCultureInfo(name);
            }
            catch (CultureNotFoundException)
            {
                // On an unknown culture, it tries fallbackName if one is given, else the thread's
                // current culture, so CultureNotFoundException does not escape this method.
                if (fallbackName == null)
                {
                    return CultureInfo.CurrentCulture;
                }

                try
                {
                    return CultureInfo.GetCultureInfo(fallbackName);
                }
                catch (CultureNotFoundException)
                {
                    return CultureInfo.CurrentCulture;
                }
            }
        }
    }
}
