/*
 * Emits the script tags that load and start the Angular-based Kanban modules on an ASP.NET page.
 * Each public Register method builds an ordered list of ResourceLocation entries and a dictionary
 * of module parameters. It then calls RegisterJsScripts, which writes the page-wide locale and
 * version variables and one include per script. After that it calls RegisterModuleInitScript,
 * which adds a localized datepicker include and an inline script that defines an Angular module,
 * injects each parameter as an Angular value, and bootstraps it on the element whose id is the
 * container ID. Every registration goes through the ClientScript manager of the page chosen in the
 * constructor, keyed by the caller's type.
 */
using Prirador.KanbanTaskManager.Helpers;
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;

internal class KanbanScriptRegistrar
{
    /// <summary>
    /// Each library is a pair: a registration key, which identifies the include on the page, and a
    /// site-relative path under the _layouts/15 folder of the feature.
    /// </summary>
    const string jquery = "Prirador.Kanban.jquery-3.3.1.min.js";
    const string jqueryPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/jquery/jquery-3.3.1.min.js";

    const string jqueryUI = "Prirador.Kanban.jquery-ui.min.js";
    const string jqueryUIPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/jquery/jquery-ui.min.js";

    const string jqueryScrollTo = "Prirador.Kanban.jquery.scrollTo.min.js";
    const string jqueryScrollToPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/jquery/jquery.scrollTo.min.js";

    const string jqueryMinicolors = "Prirador.Kanban.jquery.minicolors.min.js";
    const string jqueryMinicolorsPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/jquery/jquery.minicolors.min.js";

    const string jqueryTimePicker = "Prirador.Kanban.jquery.timepicker.min.js";
    const string jqueryTimePickerPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/jquery/jquery.timepicker.min.js";

    const string jqueryMigrate = "Prirador.Kanban.jquery.migrate.js";
    const string jqueryMigratePath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/jquery/jquery-migrate-3.0.1.js";

    const string angular = "Prirador.Kanban.angular.min.js";
    const string angularPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/angular/angular.min.js";

    const string angularAnimate = "Prirador.Kanban.angular-animate.min.js";
    const string angularAnimatePath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/angular/angular-animate.min.js";

    const string angularRoute = "Prirador.Kanban.angular-route.min.js";
    const string angularRoutePath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/angular/angular-route.min.js";

    const string angularCookies = "Prirador.Kanban.angular-cookies.min.js";
    const string angularCookiesPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/angular/angular-cookies.min.js";

    const string angularMaterial = "Prirador.Kanban.angular-material.js";
    const string angularMaterialPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/angular/angular-material.min.js";

    const string kendoEditor = "Prirador.Kanban.kendo.editor.min.js";
    const string kendoEditorPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/kendo/kendo.editor.min.js";

    const string momentjs = "Prirador.Kanban.moment.js";
    const string momentjsPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/moment/moment.js";

    const string pickerdate = "Prirador.Kanban.picker.date.js";
    const string pickerdatePath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/pickDate/picker.date.js";

    const string highcharts = "Prirador.Kanban.highcharts.js";
    const string highchartsPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/Highcharts/highcharts.js";

    const string highchartsOldie = "Prirador.Kanban.highcharts.oldie.js";
    const string highchartsOldiePath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/Highcharts/modules/oldie.js";

    const string highchartsExporting = "Prirador.Kanban.highcharts.exporting.js";
    const string highchartsExportingPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/Highcharts/modules/exporting.js";

    const string highchartsExportData = "Prirador.Kanban.highcharts.export-data.js";
    const string highchartsExportDataPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/Highcharts/modules/export-data.js";

    const string kinetic = "Prirador.Kanban.kinetic.js";
    const string kineticPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/Enjoyhint/kinetic.js";

    const string enjoyhint = "Prirador.Kanban.enjoyhint.js";
    const string enjoyhintPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/Enjoyhint/enjoyhint.js";

    /// <summary>
    /// These four files belong together under the toPDF folder and are registered as separate
    /// includes.
    /// </summary>
    const string jsPDFPromis = "Prirador.Kanban.es6-promise.auto.js";
    const string jsPDFPromisPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/toPDF/es6-promise.auto.js";
    const string jsPDFPolyfills = "Prirador.Kanban.polyfills.umd.js";
    const string jsPDFPolyfillsPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/toPDF/polyfills.umd.js";
    const string jsPDF = "Prirador.Kanban.jspdf.umd.js";
    const string jsPDFPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/toPDF/jspdf.umd.js";
    const string html2canvas = "Prirador.Kanban.html2canvas.js";
    const string html2canvasPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/toPDF/html2canvas.js";

    const string underscore = "Prirador.Kanban.underscore.js";
    const string underscorePath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/underscore/underscore.min.js";

    /// <summary>
    /// The Kanban scripts also carry a minified path, which goes into the three-argument
    /// ResourceLocation constructor.
    /// </summary>
    const string KanbanCore = "KanbanCore";
    const string KanbanCorePath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/kanbanCore/kanbanCore.js";
    const string KanbanCoreMinPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/kanbanCore/kanbanCore.min.js";

    const string KanbanWelcome = "KanbanWelcome";
    const string KanbanWelcomePath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/kanbanWelcome/kanbanWelcome.js";
    const string KanbanWelcomeMinPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/kanbanWelcome/kanbanWelcome.min.js";

    const string KanbanBoardsList = "KanbanBoardsList";
    const string KanbanBoardsListPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/kanbanBoardsList/kanbanBoardsList.js";
    const string KanbanBoardsListMinPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/kanbanBoardsList/kanbanBoardsList.min.js";

    const string KanbanBoard = "KanbanBoard";
    const string KanbanBoardPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/kanbanBoard/kanbanBoard.js";
    const string KanbanBoardMinPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/kanbanBoard/kanbanBoard.min.js";

    const string KanbanControl = "Kanban";
    const string KanbanControlPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/kanban/kanban.js";
    const string KanbanControlMinPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/kanban/kanban.min.js";

    const string KanbanGlobal = "KanbanGlobal";
    const string KanbanGlobalPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/kanbanGlobal/kanbanGlobal.js";
    const string KanbanGlobalMinPath = "/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/kanbanGlobal/kanbanGlobal.min.js";

    /// <summary>
    /// Backing store for Version; it is appended to include URLs and published to the page as
    /// kanbanSalt.
    /// </summary>
    private string m_Salt;

    public string Version
    {
        get { return m_Salt; }
        set { m_Salt = value; }
    }

    /// <summary>
    /// Version is built from the KanbanAttribute version plus its creation time formatted as
    /// "yyyyMMdd.HH". A change to either the version or the build hour changes every "?v=" query
    /// string.
    /// </summary>
    public KanbanScriptRegistrar()
    {
        Version = string.Empty;
        KanbanAttribute kanbanAttribute = new KanbanAttribute();
        Version = $"{kanbanAttribute.KanbanVersion}.{kanbanAttribute.CreationTime.ToString("yyyyMMdd.HH")}";
    }

    /// <summary>
    /// Type key for all ClientScript registrations; it is the concrete type of the control or page
    /// that created this instance.
    /// </summary>
    private Type caller;
    /// <summary>
    /// Page whose ClientScript receives every block and include.
    /// </summary>
    private Page CurrentPage;

    internal KanbanScriptRegistrar(System.Web.UI.Control kanbanControl) : this()
    {
        Guard.ThrowIfNull(kanbanControl, "KanbanControl");
        this.caller = kanbanControl.GetType();
        this.CurrentPage = kanbanControl.Page;
        // Climbs the Parent chain to the outermost page, so that nested pages register on the page
        // that is actually rendered.
        while (CurrentPage.Parent != null)
        {
            this.CurrentPage = CurrentPage.Parent.Page;
        }
    }

    /// <summary>
    /// A settings page is used as it is, with no walk up the Parent chain.
    /// </summary>
    internal KanbanScriptRegistrar(System.Web.UI.Page settingsPage) : this()
    {
        Guard.ThrowIfNull(settingsPage, "SettingsPage");
        this.caller = settingsPage.GetType();
        this.CurrentPage = settingsPage;
    }

    #region Kanban Board

    /// <summary>
    /// The four flags let a caller leave out jQuery, jQuery Migrate, jQuery UI and Angular; every
    /// other library in the list is always added. The list order is the order of the include
    /// registrations, so a dependency such as jQuery stays ahead of the plugins that need it.
    /// </summary>
    internal void RegisterKanbanModule(string moduleContainerID, bool registerJquery, bool registerJqueryUI, bool registerjQueryMigrate, bool registerAngular, string boardjson, string camls, string contextjson, string imgurlformat, int firstDayOfWeek)
    {
        Guard.ThrowIfNullOrEmpty(moduleContainerID, "moduleContainerID");

        var registerScripts = new List<ResourceLocation>();


        if (registerJquery)
            registerScripts.Add(new ResourceLocation(jquery, jqueryPath, true));

        if (registerjQueryMigrate)
            registerScripts.Add(new ResourceLocation(jqueryMigrate, jqueryMigratePath, true));

        if (registerJqueryUI)
            registerScripts.Add(new ResourceLocation(jqueryUI, jqueryUIPath, true));

        if (registerAngular)
            registerScripts.Add(new ResourceLocation(angular, angularPath, true));

        // Unlike RegisterBoard and RegisterSettingsModule, this list also loads Angular Material,
        // Highcharts with its modules, the toPDF files and the Enjoyhint files.
        registerScripts.Add(new ResourceLocation(angularAnimate, angularAnimatePath, true));
        registerScripts.Add(new ResourceLocation(angularRoute, angularRoutePath, true));
        registerScripts.Add(new ResourceLocation(angularCookies, angularCookiesPath, true));
        registerScripts.Add(new ResourceLocation(angularMaterial, angularMaterialPath, true));
        registerScripts.Add(new ResourceLocation(jqueryMinicolors, jqueryMinicolorsPath, true));
        registerScripts.Add(new ResourceLocation(jsPDFPromis, jsPDFPromisPath, true));
        registerScripts.Add(new ResourceLocation(jsPDFPolyfills, jsPDFPolyfillsPath, true));
        registerScripts.Add(new ResourceLocation(highcharts, highchartsPath, true));
        registerScripts.Add(new ResourceLocation(highchartsOldie, highchartsOldiePath, true));
        registerScripts.Add(new ResourceLocation(highchartsExportData, highchartsExportDataPath, true));
        registerScripts.Add(new ResourceLocation(highchartsExporting, highchartsExportingPath, true));
        registerScripts.Add(new ResourceLocation(jqueryScrollTo, jqueryScrollToPath, true));
        registerScripts.Add(new ResourceLocation(kinetic, kineticPath, true));
        registerScripts.Add(new ResourceLocation(enjoyhint, enjoyhintPath, true));
        registerScripts.Add(new ResourceLocation(jsPDF, jsPDFPath, true));
        registerScripts.Add(new ResourceLocation(html2canvas, html2canvasPath, true));
        registerScripts.Add(new ResourceLocation(underscore, underscorePath, true));
        registerScripts.Add(new ResourceLocation(kendoEditor, kendoEditorPath, true));
        registerScripts.Add(new ResourceLocation(momentjs, momentjsPath, true));
        registerScripts.Add(new ResourceLocation(pickerdate, pickerdatePath, true));
        registerScripts.Add(new ResourceLocation(jqueryTimePicker, jqueryTimePickerPath, true));
        registerScripts.Add(new ResourceLocation(KanbanCore, KanbanCorePath, KanbanCoreMinPath, true));
        registerScripts.Add(new ResourceLocation(KanbanBoard, KanbanBoardPath, KanbanBoardMinPath, true));
        registerScripts.Add(new ResourceLocation(KanbanControl, KanbanControlPath, KanbanControlMinPath, true));

        // Keys become Angular value names exactly as written, including "firsDayOfWeek". Values go
        // inside double-quoted JavaScript strings, which is why free text such as the CAML and the
        // JSON blobs is passed through JavaScriptStringEncode first.
        var moduleParams = new Dictionary<string, string>();

        moduleParams.Add("imgUrlFormat", imgurlformat);
        // The int is written as plain digits, for example 1 becomes "1", so it needs no encoding.
        moduleParams.Add("firsDayOfWeek", firstDayOfWeek.ToString());
        moduleParams.Add("camls", HttpUtility.JavaScriptStringEncode(camls));
        moduleParams.Add("boardJson", HttpUtility.JavaScriptStringEncode(boardjson));
        moduleParams.Add("contextJson", HttpUtility.JavaScriptStringEncode(contextjson));
        // Request.Params combines the query string, form, cookies and server variables; a missing
        // "trace" value becomes an empty string. The call needs a live HttpContext.Current.
        moduleParams.Add("trace", HttpUtility.JavaScriptStringEncode((HttpContext.Current.Request.Params["trace"] ?? "").ToString()));
        // The color palette is serialized first and then encoded, so the module receives
        // serialized text inside a string value.
        moduleParams.Add("labelsColor", HttpUtility.JavaScriptStringEncode(Prirador.KanbanTaskManager.Helpers.SerializeHelper.Serialize(BoardExtensions.ColorPalette)));

        // The includes are registered before the init block.
        RegisterJsScripts(scripts: registerScripts);
        RegisterModuleInitScript(moduleContainerID, "kanbanModule", moduleParams);
    }

    /// <summary>
    /// Fixed script list with no opt-out flags; it always loads jQuery, jQuery UI, jQuery Migrate
    /// and Angular.
    /// </summary>
    internal void RegisterBoard(string moduleContainerID, string imgurlformat, int firsDayOfWeek)
    {
        Guard.ThrowIfNullOrEmpty(moduleContainerID, "moduleContainerID");

        var registerScripts = new List<ResourceLocation>();

        registerScripts.Add(new ResourceLocation(jquery, jqueryPath, true));
        registerScripts.Add(new ResourceLocation(jqueryUI, jqueryUIPath, true));
        registerScripts.Add(new ResourceLocation(jqueryScrollTo, jqueryScrollToPath, true));
        registerScripts.Add(new ResourceLocation(jqueryTimePicker, jqueryTimePickerPath, true));
        registerScripts.Add(new ResourceLocation(jqueryMigrate, jqueryMigratePath, true));
        registerScripts.Add(new ResourceLocation(angular, angularPath, true));
        registerScripts.Add(new ResourceLocation(angularAnimate, angularAnimatePath, true));
        registerScripts.Add(new ResourceLocation(angularRoute, angularRoutePath, true));
        registerScripts.Add(new ResourceLocation(angularCookies, angularCookiesPath, true));
        registerScripts.Add(new ResourceLocation(jqueryMinicolors, jqueryMinicolorsPath, true));
        registerScripts.Add(new ResourceLocation(kendoEditor, kendoEditorPath, true));
        registerScripts.Add(new ResourceLocation(momentjs, momentjsPath, true));
        registerScripts.Add(new ResourceLocation(underscore, underscorePath, true));
        registerScripts.Add(new ResourceLocation(pickerdate, pickerdatePath, true));
        registerScripts.Add(new ResourceLocation(KanbanCore, KanbanCorePath, KanbanCoreMinPath, true));
        registerScripts.Add(new ResourceLocation(KanbanBoard, KanbanBoardPath, KanbanBoardMinPath, true));
        registerScripts.Add(new ResourceLocation(KanbanControl, KanbanControlPath, KanbanControlMinPath, true));

        var moduleParams = new Dictionary<string, string>();
        moduleParams.Add("firsDayOfWeek", firsDayOfWeek.ToString());
        moduleParams.Add("imgUrlFormat", imgurlformat);
        // boardJson and contextJson are sent empty, and no "camls" value is defined for
        // boardModule.
        moduleParams.Add("boardJson", string.Empty);
        moduleParams.Add("contextJson", string.Empty);
        moduleParams.Add("trace", HttpUtility.JavaScriptStringEncode((HttpContext.Current.Request.Params["trace"] ?? "").ToString()));
        moduleParams.Add("labelsColor", HttpUtility.JavaScriptStringEncode(Prirador.KanbanTaskManager.Helpers.SerializeHelper.Serialize(BoardExtensions.ColorPalette)));
        // Only this module receives "defaultActions", the serialized system actions from the v3
        // board configuration.
        moduleParams.Add("defaultActions", HttpUtility.JavaScriptStringEncode(Prirador.KanbanTaskManager.Helpers.SerializeHelper.Serialize(Prirador.KanbanTaskManager.Configuration.v3.BoardConfig.SystemActions)));


        RegisterJsScripts(scripts: registerScripts);
        RegisterModuleInitScript(moduleContainerID, "boardModule", moduleParams);
    }
    #endregion

    #region Kanban Settings

    /// <summary>
    /// Same base libraries as RegisterBoard, plus KanbanGlobal.
    /// </summary>
    internal void RegisterSettingsModule(string moduleContainerID)
    {
        Guard.ThrowIfNullOrEmpty(moduleContainerID, "moduleContainerID");

        var registerScripts = new List<ResourceLocation>();
        registerScripts.Add(new ResourceLocation(jquery, jqueryPath, true));
        registerScripts.Add(new ResourceLocation(jqueryUI, jqueryUIPath, true));
        registerScripts.Add(new ResourceLocation(jqueryTimePicker, jqueryTimePickerPath, true));
        registerScripts.Add(new ResourceLocation(jqueryMigrate, jqueryMigratePath, true));
        registerScripts.Add(new ResourceLocation(angular, angularPath, true));
        registerScripts.Add(new ResourceLocation(angularAnimate, angularAnimatePath, true));
        registerScripts.Add(new ResourceLocation(angularRoute, angularRoutePath, true));
        registerScripts.Add(new ResourceLocation(angularCookies, angularCookiesPath, true));
        registerScripts.Add(new ResourceLocation(jqueryMinicolors, jqueryMinicolorsPath, true));
        registerScripts.Add(new ResourceLocation(kendoEditor, kendoEditorPath, true));
        registerScripts.Add(new ResourceLocation(momentjs, momentjsPath, true));
        registerScripts.Add(new ResourceLocation(underscore, underscorePath, true));
        registerScripts.Add(new ResourceLocation(pickerdate, pickerdatePath, true));
        registerScripts.Add(new ResourceLocation(KanbanCore, KanbanCorePath, KanbanCoreMinPath, true));
        registerScripts.Add(new ResourceLocation(KanbanBoard, KanbanBoardPath, KanbanBoardMinPath, true));
        registerScripts.Add(new ResourceLocation(KanbanControl, KanbanControlPath, KanbanControlMinPath, true));
        registerScripts.Add(new ResourceLocation(KanbanGlobal, KanbanGlobalPath, KanbanGlobalMinPath, true));

        // The dictionary stays empty, so the init script only defines and bootstraps the module
        // and adds no values.
        var moduleParams = new Dictionary<string, string>();

        RegisterJsScripts(scripts: registerScripts);
        RegisterModuleInitScript(moduleContainerID, "settingsModule", moduleParams);
    }

    #endregion

    #region Kanban Welcome

    /// <summary>
    /// Needs a smaller library set than the board modules: jQuery, jQuery UI, Angular and
    /// Underscore, plus the Kanban core, board, control and welcome scripts.
    /// </summary>
    internal void RegisterWelcomeModule(string moduleContainerID, string WebPartID, string CurrentPageURL, bool disableQuickBoard = false)
    {
        Guard.ThrowIfNullOrEmpty(moduleContainerID, "moduleContainerID");
        Guard.ThrowIfNullOrEmpty(WebPartID, "WebPartID");
        Guard.ThrowIfNullOrEmpty(CurrentPageURL, "CurrentPageURL");

        var registerScripts = new List<ResourceLocation>();

        registerScripts.Add(new ResourceLocation(jquery, jqueryPath, true));
        registerScripts.Add(new ResourceLocation(jqueryUI, jqueryUIPath, true));
        registerScripts.Add(new ResourceLocation(angular, angularPath, true));
        registerScripts.Add(new ResourceLocation(underscore, underscorePath, true));
        registerScripts.Add(new ResourceLocation(KanbanCore, KanbanCorePath, KanbanCoreMinPath, true));
        registerScripts.Add(new ResourceLocation(KanbanBoard, KanbanBoardPath, KanbanBoardMinPath, true));
        registerScripts.Add(new ResourceLocation(KanbanControl, KanbanControlPath, KanbanControlMinPath, true));
        registerScripts.Add(new ResourceLocation(KanbanWelcome, KanbanWelcomePath, KanbanWelcomeMinPath, true));

        var moduleParams = new Dictionary<string, string>();
        moduleParams.Add("imgUrlFormat", string.Empty);
        moduleParams.Add("webPartID", HttpUtility.JavaScriptStringEncode(WebPartID));
        moduleParams.Add("pageURL", HttpUtility.JavaScriptStringEncode(CurrentPageURL));
        moduleParams.Add("contextJson", string.Empty);
        // bool.ToString gives "True" or "False"; lowering it gives "true" or "false", still as a
        // string value.
        moduleParams.Add("disableQuickBoard", disableQuickBoard.ToString().ToLower());
        moduleParams.Add("trace", HttpUtility.JavaScriptStringEncode((HttpContext.Current.Request.Params["trace"] ?? "").ToString()));

        RegisterJsScripts(scripts: registerScripts);
        RegisterModuleInitScript(moduleContainerID, "kanbanWelcomeModule", moduleParams);
    }
    #endregion

    /// <summary>
    /// The container ID is used four times: as a JavaScript variable name, as the Angular module
    /// name, as the element id passed to bootstrap, and as the registration key. It must therefore
    /// be a valid JavaScript identifier and match the id of an element on the page.
    /// </summary>
    private void RegisterModuleInitScript(string moduleContainerID, string appName, Dictionary<string, string> moduleParams = null)
    {
        var cs = CurrentPage.ClientScript;

        StringBuilder sbText = new StringBuilder();

        string appLocale = KanbanCulture.Culture.Name;
        // Only "pl" and "de" have their own datepicker file; any other neutral culture, such as
        // "fr", loads the "en" file.
        string sIncludeName = appLocale == "pl" ? "pl" : appLocale == "de" ? "de" : "en";

        // The absolute URL comes from SPContext.Current directly rather than from
        // KanbanCulture.CurrentWeb, so this step needs a SharePoint request context. Trimming the
        // trailing slash keeps the "/_layouts" join to a single slash.
        sbText.Append($@"<script type=""text/javascript"" src=""{SPContext.Current.Web.Url.TrimEnd('/')}/_layouts/15/Prirador.KanbanTaskManager/KanbanScripts/Vendors/jquery/jquery.ui.datepicker-{sIncludeName}.js""></script>");

        sbText.Append(@"<script type=""text/javascript"">");
        // Defining and bootstrapping wait for document ready, so the container element and the
        // earlier includes are present first.
        sbText.Append(@"angular.element(document).ready(function() { ");
        // The new module depends on the named app module, for example "kanbanModule", which must
        // be defined by one of the included scripts.
        sbText.Append($@"var {moduleContainerID} = angular.module(""{moduleContainerID}"", [""{appName}""]);");

        if (moduleParams != null)
        {
            foreach (var p in moduleParams)
            {
                // Each parameter is written as module.value("key","value"). The value is inserted
                // raw between double quotes, so any caller value that is not already encoded is
                // emitted as it is.
                sbText.Append($@"{moduleContainerID}.value(""{p.Key}"",""{p.Value}"");");
            }
        }

        sbText.Append($@"angular.bootstrap(document.getElementById(""{moduleContainerID}""), [""{moduleContainerID}""]);");
        sbText.Append(@"});");
        sbText.Append("</script>");

        // This overload does not add script tags itself, which is why the builder writes its own.
        // A second registration with the same caller type and container ID is ignored by the
        // ClientScript manager, so each container is emitted once.
        cs.RegisterClientScriptBlock(caller, moduleContainerID, sbText.ToString());
    }

    private void RegisterJsScripts(IEnumerable<ResourceLocation> scripts)
    {
        var cs = CurrentPage.ClientScript;
        // appLocale is the neutral culture name, for example "de", while appLocaleId is the full
        // LCID from CurrentLcid, for example 1031.
        string appLocale = KanbanCulture.Culture.Name;

        StringBuilder sbText = new StringBuilder();
        sbText.Append(@"<script type=""text/javascript"">");
        sbText.AppendFormat("var appLocale=\"{0}\";", appLocale);
        sbText.AppendFormat("var appLocaleId=\"{0}\";", KanbanCulture.CurrentLcid());
        sbText.AppendFormat(@"var kanbanSalt =""?v={0}"";</script>", Version);
        sbText.Append("</script>");
        // The fixed key "globalKanban" means only the first registration for a given caller type
        // reaches the page, even when several modules are registered.
        cs.RegisterClientScriptBlock(caller, "globalKanban", sbText.ToString());

        foreach (var script in scripts)
        {
            if (!cs.IsClientScriptIncludeRegistered(caller, script.Name))
                cs.RegisterClientScriptInclude(script.Name, string.Format(script.IsEnabled ? "{0}?v={1}" : "{0}", script.Path, Version));
        }
    }
}
