/*
 * Turns a web part's stored JSON into a KanbanConfig and fills in the board settings that bare
 * JSON leaves out. LoadConfig wraps member-only JSON in a configuration envelope and parses it
 * with KanbanConfig.Parse. It then assigns the web part ID and, for wrapped input only, calls
 * EndConfiguration to derive source data, name and message text from the current SharePoint
 * context. When a request context exists, ApplyGlobalDefaults then overlays the global settings
 * whose override flags are set. ApplyGlobalDefaults can also be called with force to copy every
 * global value.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Prirador.KanbanTaskManager;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Helpers;

internal static class KanbanConfigLoader
{
    /// <summary>
    /// Composite format for an inline, non-editable badge: {0} is the visible text and {1} fills
    /// the tag attribute. EndConfiguration passes the same word for both.
    /// </summary>
    private static string NotificationDecoration = "<span contenteditable=\"false\" style=\"background-color:#0078d7;display:inline;padding:.2em .6em .3em;font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;\" tag='{1}'>{0}</span>";

    internal static KanbanConfig LoadConfig(string siteUrl, string webPartConfigJson, string webpartID)
    {
        string siteurl = siteUrl;
        Guard.ThrowIfNull(siteUrl, "SiteURL");
        Guard.ThrowIfNull(webPartConfigJson, "WebPartConfigJson");


        // Input not already starting with the configuration envelope is taken as the bare members
        // of a board config, without outer braces. For example, "listUrl":"Lists/Tasks" becomes
        // {"configuration":{ "listUrl":"Lists/Tasks" }}. The same flag later decides whether
        // EndConfiguration runs.
        bool needCompletion = !webPartConfigJson.StartsWith("{\"configuration\":{");
        KanbanConfig configuration = KanbanConfig.Parse(needCompletion ? "{\"configuration\":{ " + webPartConfigJson + " }}" : webPartConfigJson);

        // The ID is set inside an elevated block that opens the site at siteUrl and its web; the
        // using blocks dispose both.
        SPSecurity.RunWithElevatedPrivileges(delegate ()
        {
            using (var site = new SPSite(siteurl))
            {
                using (var web = site.OpenWeb())
                {
                    configuration.ID = webpartID;
                }
            }
        });

        // Only bare, wrapped input gets derived sources, name, field lists and notification text.
        if (needCompletion)
            EndConfiguration(configuration.Configuration);

        // Outside a request context the parsed values are returned unchanged. Passing false means
        // only flagged globals apply.
        if (SPContext.Current != null)
            ApplyGlobalDefaults(configuration.Configuration, false);


        return configuration;
    }

    /// <summary>
    /// With force, all eighteen global values are copied. Otherwise each is copied only when its
    /// O-prefixed flag is true, and the board keeps its own value for the rest. A new
    /// GlobalConfigProvider is created on every call.
    /// </summary>
    public static void ApplyGlobalDefaults(BoardConfig boardConfig, bool force)
    {
        GlobalConfig globalConfiguration = new GlobalConfigProvider(null).GetGlobalConfig();

        if (force)
        {
            boardConfig.AvatarUrlFormat = globalConfiguration.AvatarUrlFormat;
            boardConfig.NotificationsDefinition.AssignNotify = globalConfiguration.AssignNotify;
            boardConfig.FormDefinition.OpenByDbClick = globalConfiguration.OpenByDbClick;
            boardConfig.FormDefinition.UseSPForm = globalConfiguration.UseSPForm;
            boardConfig.CardFieldsHideEmpty = globalConfiguration.CardFieldsHideEmpty;
            boardConfig.CalloutFieldsHideEmpty = globalConfiguration.CalloutFieldsHideEmpty;
            boardConfig.FirstDayOfWeek = globalConfiguration.FirstDayOfWeek;
            boardConfig.AllowFastCreateNewItem = globalConfiguration.AllowFastCreateNewItem;
            boardConfig.AllowCreateNewItem = globalConfiguration.AllowCreateNewItem;
            boardConfig.AllowEditFromCard = globalConfiguration.AllowEditFromCard;
            boardConfig.UseHorizontalScroll = globalConfiguration.UseHorizontalScroll;
            boardConfig.DisableDragDrop = globalConfiguration.DisableDragDrop;
            boardConfig.Swimlanes.AllowDrag = globalConfiguration.AllowDrag;
            boardConfig.Swimlanes.ShowDefaultDroppingDialog = globalConfiguration.ShowDefaultDroppingDialog;
            boardConfig.Swimlanes.HideEmpty = globalConfiguration.HideEmpty;
            boardConfig.Swimlanes.useColumnScroll = globalConfiguration.UseColumnScroll;
            boardConfig.Swimlanes.CalculateTotal = globalConfiguration.CalculateTotal;
            // A sort type of 0 turns sorting off; any other value, such as 2, turns it on.
            boardConfig.AllowSorting = globalConfiguration.SortType != 0;
        }
        else
        {

            if (globalConfiguration.OAvatarUrlFormat)
                boardConfig.AvatarUrlFormat = globalConfiguration.AvatarUrlFormat;

            if (globalConfiguration.OAssignNotify)
                boardConfig.NotificationsDefinition.AssignNotify = globalConfiguration.AssignNotify;

            if (globalConfiguration.OOpenByDbClick)
                boardConfig.FormDefinition.OpenByDbClick = globalConfiguration.OpenByDbClick;

            if (globalConfiguration.OUseSPForm)
                boardConfig.FormDefinition.UseSPForm = globalConfiguration.UseSPForm;

            if (globalConfiguration.OCardFieldsHideEmpty)
                boardConfig.CardFieldsHideEmpty = globalConfiguration.CardFieldsHideEmpty;

            if (globalConfiguration.OCalloutFieldsHideEmpty)
                boardConfig.CalloutFieldsHideEmpty = globalConfiguration.CalloutFieldsHideEmpty;

            if (globalConfiguration.OFirstDayOfWeek)
                boardConfig.FirstDayOfWeek = globalConfiguration.FirstDayOfWeek;

            if (globalConfiguration.OAllowFastCreateNewItem)
                boardConfig.AllowFastCreateNewItem = globalConfiguration.AllowFastCreateNewItem;

            if (globalConfiguration.OAllowCreateNewItem)
                boardConfig.AllowCreateNewItem = globalConfiguration.AllowCreateNewItem;

            if (globalConfiguration.OAllowEditFromCard)
                boardConfig.AllowEditFromCard = globalConfiguration.AllowEditFromCard;

            if (globalConfiguration.OUseHorizontalScroll)
                boardConfig.UseHorizontalScroll = globalConfiguration.UseHorizontalScroll;

            if (globalConfiguration.OUseColumnScroll)
                boardConfig.Swimlanes.useColumnScroll = globalConfiguration.UseColumnScroll;

            if (globalConfiguration.ODisableDragDrop)
                boardConfig.DisableDragDrop = globalConfiguration.DisableDragDrop;

            if (globalConfiguration.OAllowDrag)
                boardConfig.Swimlanes.AllowDrag = globalConfiguration.AllowDrag;

            if (globalConfiguration.OShowDefaultDroppingDialog)
                boardConfig.Swimlanes.ShowDefaultDroppingDialog = globalConfiguration.ShowDefaultDroppingDialog;

            if (globalConfiguration.OHideEmpty)
                boardConfig.Swimlanes.HideEmpty = globalConfiguration.HideEmpty;

            if (globalConfiguration.OCalculateTotal)
                boardConfig.Swimlanes.CalculateTotal = globalConfiguration.CalculateTotal;

            if (globalConfiguration.OSortType)
                boardConfig.AllowSorting = globalConfiguration.SortType != 0;
        }
    }

    private static void EndConfiguration(BoardConfig boardConfig)
    {
        // SourceExt is replaced unconditionally, so source data from the JSON is dropped. Source
        // is then rebuilt from it below.
        boardConfig.SourceExt = new DataSourceExt();

        SPContext context = SPContext.Current;
        if (context != null)
        {
            // ListUrl is relative to the current web. A web at /sites/team/ with Lists/Tasks gives
            // /sites/team/Lists/Tasks; the root web / gives /Lists/Tasks, because the trailing
            // slash is trimmed before one is added.
            var listTasks = context.Web.GetList(context.Web.ServerRelativeUrl.TrimEnd('/') + "/" + boardConfig.ListUrl);

            boardConfig.Name = listTasks.Title;

            var data = new DSData
            {
                Web = new WebData
                {
                    Description = context.Web.Description,
                    Name = context.Web.Name,
                    Url = context.Web.ServerRelativeUrl
                },
                List = SPServices.GetListData(listTasks)
            };
            boardConfig.SourceExt.Data.Add(data);
        }
        else
            boardConfig.Name = "Board";

        boardConfig.Source = new DataSource();
        // One source entry per SourceExt item, pairing the list Id with its web's server-relative
        // URL.
        boardConfig.Source.Lists = boardConfig.SourceExt.Data.Select(d => new SourceListData { ListID = d.List.Id, URL = d.Web.Url }).ToList();

        boardConfig.UserField = boardConfig.UserDefinition.FieldName;

        // Card fields from the JSON survive, but form fields are reset to empty and card size is
        // fixed at 1.
        if(boardConfig.CardFields==null)
            boardConfig.CardFields = new List<string>();
        boardConfig.FormDefinition.Fields = new List<string>();

        boardConfig.CardSize = 1;

        // For a user-field swimlane, a lane value holding both '\' and '#' after its first
        // character is rewritten. The part through the character after ';' is kept and the lane
        // name is appended, so "12;#DOMAIN\acct" with name "Display" becomes "12;#Display". If
        // Substring throws, the lane keeps its old value.
        if (boardConfig.Swimlanes.Field != null && boardConfig.Swimlanes.Field.IsUserField)
        {
            
            boardConfig.Swimlanes.Lanes.ForEach(l =>
            {
                if (!string.IsNullOrWhiteSpace(l.Value) && l.Value.IndexOf('\\') > 0 && l.Value.IndexOf('#') > 0)
                {

                    try
                    {
                        l.Value = l.Value.Substring(0, l.Value.IndexOf(';') + 2) + l.Name;
                    }
                    catch
                    {

                    }
                }
            });
        }

        // Each rule's Message is overwritten with the same BoardLink/TaskLink text, whatever the
        // JSON held; null Rules are left alone.
        if (boardConfig.NotificationsDefinition.Rules != null)
        {
            foreach (NotificationRule rule in boardConfig.NotificationsDefinition.Rules)
            {
                rule.Message = "You've got an update on the " +
                    string.Format(NotificationDecoration, "BoardLink", "BoardLink") +
                    "<br/> Task " + string.Format(NotificationDecoration, "TaskLink", "TaskLink") + " has been changed";
            }
        }
    }
}
