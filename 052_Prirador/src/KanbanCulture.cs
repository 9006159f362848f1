/*
 * Works out which language the Kanban UI uses, based on the SharePoint web and the HTTP request.
 * The web comes from the SharePoint context when one exists, and from a static fallback otherwise.
 * Culture matching tries the web's form LCID first, then the browser's languages, against the
 * web's supported UI cultures. CurrentLcid falls back to the web's language and then to the thread
 * culture, Culture reduces that LCID to its parent culture, and Localize reads resource strings
 * for the resolved LCID.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

internal class KanbanCulture
{

    /// <summary>
    /// Read only while SPContext.Current is null; the CurrentWeb setter always writes here, so a
    /// value set while a context exists is ignored.
    /// </summary>
    internal static SPWeb fallbackWeb;
    public static SPWeb CurrentWeb
    {
        get { return SPContext.Current == null ? fallbackWeb : SPContext.Current.Web; }
        set { fallbackWeb = value; }
    }

    internal static string CurrentLocaleName()
    {
        return CurrentWeb == null ? CultureInfo.CurrentCulture.Name : CurrentWeb.Locale.Name;
    }

    private static CultureInfo GetCultureInfo()
    {
        if (CurrentWeb == null) return null;
        // Only cultures in this list can be returned, so the result is always one the web
        // supports.
        var cultures = new List<CultureInfo>(CurrentWeb.SupportedUICultures);
        var httpctx = HttpContext.Current;
        if (httpctx != null)
        {
            try
            {
                List<string> langs = new List<string>();
                langs.Add((CurrentWeb.ClientFormWebData["LCID"] ?? "").ToString());
                if (httpctx.Request.UserLanguages.Length > 0)
                {
                    langs.AddRange(httpctx.Request.UserLanguages);
                }
                foreach (var lang in langs)
                {
                    // Drops the quality weight a browser sends, so "de-AT;q=0.8" becomes "de-AT".
                    var detailedlang = lang.Split(';');
                    var ci = GetCultureInfo(detailedlang[0], null);

                    // Three tries per candidate: same LCID, then same parent, then a supported
                    // culture whose parent is the candidate itself. For example, with supported
                    // [en-US, de-DE] and a browser value "de-AT", no LCID matches, but de-DE
                    // shares the parent "de" and is returned.
                    if (cultures.FirstOrDefault(x => x.LCID == ci.LCID) is CultureInfo result)
                         return result;
                    if (ci.Parent != null)
                    {
                        if (cultures.Where(a => a.Parent != null).FirstOrDefault(x => x.Parent.LCID == ci.Parent.LCID) is CultureInfo result1)
                             return result1;
                    }
                    if (cultures.Where(a => a.Parent != null).FirstOrDefault(x => x.Parent.LCID == ci.LCID) is CultureInfo result2)
                         return result2;
                }
            }
            catch
            {
                // Any exception while matching gives null, which makes CurrentLcid fall back to
                // the web language.
                return null;
            }
        }
        return null;
    }

    internal static uint CurrentLcid()
    {
        var culture = GetCultureInfo();
        // Order of preference: matched culture, then the web's Language, then the thread culture's
        // LCID.
        return culture == null ? CurrentWeb == null ? (uint)CultureInfo.CurrentCulture.LCID : CurrentWeb.Language : (uint)culture.LCID;
    }

    internal static CultureInfo Culture
    {
        get
        {
            CultureInfo culture = CultureInfo.GetCultureInfo((int)CurrentLcid());
            // LCID 1031 (de-DE) yields "de"; this neutral name is what the script registrar
            // compares with "pl" and "de".
            return culture.Parent != null ? culture.Parent : culture;
        }
    }

    internal static string Localize(string key, uint? lcid = null)
    {
        if (lcid == null) lcid = CurrentLcid();
        // Resource keys are looked up in the Prirador.KanbanTaskManager resource file; 1033 is
        // used only when lcid is still null.
        return SPUtility.GetLocalizedString($"$Resources:Prirador.KanbanTaskManager,{key}", "Prirador.KanbanTaskManager", lcid ?? 1033);
    }

    private static CultureInfo GetCultureInfo(string cultureName, string fallbackCultureName)
    {
        try
        {
            // A numeric string, such as the form LCID "1031", is read as an LCID rather than a
            // culture name.
            if (int.TryParse(cultureName, out int lcid))
                return CultureInfo.GetCultureInfo(lcid);
            return CultureInfo.GetCultureInfo(cultureName);
        }
        catch (CultureNotFoundException)
        {
            // Both the path without a fallback and a fallback name that also fails end on the
            // thread culture, so unknown names never throw CultureNotFoundException to the caller.
            if (fallbackCultureName == null) return CultureInfo.CurrentCulture;
            try
            {
                return CultureInfo.GetCultureInfo(fallbackCultureName);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.CurrentCulture;
            }
        }
    }
}
