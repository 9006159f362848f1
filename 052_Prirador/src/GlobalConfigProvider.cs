/*
 * Resolves the kanban GlobalConfig in effect for a SharePoint web by reading JSON-serialized
 * configs from the property bags of the web, each ancestor web and the farm, and saves configs
 * back to one of those bags. GetConfigChain collects the configs from the nearest web out to the
 * farm. BuildGlobalConfig supplies the farm entry with a default notification message filled in.
 * MergeConfigs picks the nearest scope that does not follow settings, then layers on individually
 * flagged values from scopes above it. All reads and writes use the one property key held in
 * wrsDb.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Configuration;

class GlobalConfigProvider
{
    /// <summary>
    /// Property bag key under which the serialized config is stored at every scope; reads, writes
    /// and removal all go through it.
    /// </summary>
    const string wrsDb = "PriradorKanban.Configuration";
    /// <summary>
    /// Web to resolve from; when null, BuildGlobalConfig and GetConfigChain fall back to
    /// SPContext.Current.Web, while SaveGlobalConfig always writes to the context web.
    /// </summary>
    private Microsoft.SharePoint.SPWeb web;
    internal GlobalConfigProvider(Microsoft.SharePoint.SPWeb web = null)
    {
        this.web = web;
    }
    /// <summary>
    /// Returns the merged web-level result; MergeConfigs(false) walks the full web-to-farm chain,
    /// so each call reads every property bag up to the farm.
    /// </summary>
    internal Prirador.KanbanTaskManager.Configuration.GlobalConfig GetGlobalConfig()
    {
        return MergeConfigs(false);
    }
    internal Prirador.KanbanTaskManager.Configuration.GlobalConfig BuildGlobalConfig(Boolean isFarmProperties)
    {
        // Reads the raw config from the farm bag, or from the provider's web (the context web when
        // none was given).
        var config = GetGlobalConfig((isFarmProperties ? Microsoft.SharePoint.Administration.SPFarm.Local.Properties : (this.web == null ? Microsoft.SharePoint.SPContext.Current.Web : this.web).AllProperties));
        // The farm is the top of the chain, so it is forced not to follow anything; this ensures
        // MergeConfigs always finds a scope with FollowSettings false.
        if (isFarmProperties) config.FollowSettings = false;
        // Only an empty or whitespace message is replaced, so a stored custom template is kept.
        if (string.IsNullOrWhiteSpace(config.AssigneeNotificationMsg))
        {
            StringBuilder sb = new StringBuilder();
            // KanbanCulture.CurrentWeb is set to the provider's web field here, not the
            // context-resolved web, and its Name then selects the badge labels.
            KanbanCulture.CurrentWeb = this.web;
            // A Name of "pl" or "ru" gives localized labels; "de" and any other name give the
            // English text.
            var defaultTaskMessage = (KanbanCulture.CurrentWeb.Name == "pl" ? "Link zadania" : (KanbanCulture.CurrentWeb.Name == "de" ? @"Task Link" :
            (KanbanCulture.CurrentWeb.Name == "ru" ? "Ссылка на задачу" : @"Task Link")));

            var defaultBoardMessage = (KanbanCulture.CurrentWeb.Name == "pl" ? "Link do tablicy" : (KanbanCulture.CurrentWeb.Name == "de" ? @"Board Link" :
            (KanbanCulture.CurrentWeb.Name == "ru" ? "Ссылка на доску" : @"Board Link")));

             // Builds the default sentence with three non-editable, non-selectable badge spans,
             // told apart by their tag attributes TaskLink, EditorName and BoardLink.
             sb.Append(string.Format("<p>A new task {0} has been assigned to you by <b>{1}</b> on {2}</p>",
                                     "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' tag='TaskLink'>" + defaultTaskMessage + "</span>",
                                     "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' tag='EditorName'>Editor</span>",
                                     "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' tag='BoardLink'>" + defaultBoardMessage + "</span>"));
            // The default is set only on the returned object; nothing is written back to the
            // property bag here.
            config.AssigneeNotificationMsg = sb.ToString();
        }
        return config;
    }
    /// <summary>
    /// Returns configs ordered from the current web at index 0, through each ancestor nearest
    /// first, to the farm last; MergeConfigs relies on this order.
    /// </summary>
    internal List<Prirador.KanbanTaskManager.Configuration.GlobalConfig> GetConfigChain(Boolean isFarmProperties)
    {
        // For the farm alone, the raw farm config is returned without the forced FollowSettings
        // and default message that BuildGlobalConfig adds.
        if (isFarmProperties)
            return new List<Prirador.KanbanTaskManager.Configuration.GlobalConfig>() { GetGlobalConfig(Microsoft.SharePoint.Administration.SPFarm.Local.Properties) };

        var cWeb = this.web == null ? Microsoft.SharePoint.SPContext.Current.Web : this.web;
        List<Prirador.KanbanTaskManager.Configuration.GlobalConfig> gConfigs = new List<GlobalConfig>() { GetGlobalConfig(cWeb.AllProperties) };
        // Climbs ParentWeb until the root web, which has no parent; a subsite two levels deep
        // yields its own, its parent's and the root's configs.
        while (cWeb.ParentWeb != null)
        {
            gConfigs.Add(GetGlobalConfig(cWeb.ParentWeb.AllProperties));
            cWeb = cWeb.ParentWeb;
        }
        // The farm entry goes last with FollowSettings false, so the chain always ends in a
        // complete config.
        gConfigs.Add(BuildGlobalConfig(true));
        return gConfigs;
    }
    /// <summary>
    /// Merges the chain into one config: the nearest non-following scope supplies the base object,
    /// and selected fields can then be taken from scopes farther up.
    /// </summary>
    internal Prirador.KanbanTaskManager.Configuration.GlobalConfig MergeConfigs(bool isFarmProperties)
    {
        if(isFarmProperties)
            return GetGlobalConfig(Microsoft.SharePoint.Administration.SPFarm.Local.Properties);

        // Keys are chain positions, so a larger key means a scope farther from the current web.
        Dictionary<int, Prirador.KanbanTaskManager.Configuration.GlobalConfig> gConfigs = new Dictionary<int, GlobalConfig>();

        int cnt = 0;
        GetConfigChain(isFarmProperties: false).ForEach(cnf => gConfigs.Add(cnt++, cnf));

        // Picks the nearest scope with FollowSettings false; because the farm entry always has it
        // false, a match exists.
        int lastCompleteConfigID = gConfigs
                                    .FirstOrDefault(i => !i.Value.FollowSettings).Key;

        // The base instance from the chain is modified in place and returned.
        Prirador.KanbanTaskManager.Configuration.GlobalConfig conf = gConfigs[lastCompleteConfigID];
        // Debug mode always comes from the current web's own config, whatever scope supplies the
        // base.
        conf.EnableDebugModule = gConfigs[0].EnableDebugModule;
        // Each pair below repeats one rule: among scopes above the base whose O-prefixed flag is
        // set, LastOrDefault takes the farthest, so a farm value beats a parent web's. Example:
        // chain [web0 follows, web1 base, web2 flagged with day 1, farm flagged with day 0] gives
        // FirstDayOfWeek 0. With no match, the default pair has a null Value and the base keeps
        // its own value.
        var hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OFirstDayOfWeek);
        // The flag ends true if an upper scope set it or the base already had it.
        conf.OFirstDayOfWeek = hasParamValue.Value != null || conf.OFirstDayOfWeek;
        if (hasParamValue.Value != null) conf.FirstDayOfWeek = hasParamValue.Value.FirstDayOfWeek;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OAllowCreateNewItem);
        conf.OAllowCreateNewItem = hasParamValue.Value != null || conf.OAllowCreateNewItem;
        if (hasParamValue.Value != null) conf.AllowCreateNewItem = hasParamValue.Value.AllowCreateNewItem;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OAllowFastCreateNewItem);
        conf.OAllowFastCreateNewItem = hasParamValue.Value != null || conf.OAllowFastCreateNewItem;
        if (hasParamValue.Value != null) conf.AllowFastCreateNewItem = hasParamValue.Value.AllowFastCreateNewItem;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OUseHorizontalScroll);
        conf.OUseHorizontalScroll = hasParamValue.Value != null || conf.OUseHorizontalScroll;
        if (hasParamValue.Value != null) conf.UseHorizontalScroll = hasParamValue.Value.UseHorizontalScroll;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.ODisableDragDrop);
        conf.ODisableDragDrop = hasParamValue.Value != null || conf.ODisableDragDrop;
        if (hasParamValue.Value != null) conf.DisableDragDrop = hasParamValue.Value.DisableDragDrop;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OAllowDrag);
        conf.OAllowDrag = hasParamValue.Value != null || conf.OAllowDrag;
        if (hasParamValue.Value != null) conf.AllowDrag = hasParamValue.Value.AllowDrag;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OShowDefaultDroppingDialog);
        conf.OShowDefaultDroppingDialog = hasParamValue.Value != null || conf.OShowDefaultDroppingDialog;
        if (hasParamValue.Value != null) conf.ShowDefaultDroppingDialog = hasParamValue.Value.ShowDefaultDroppingDialog;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OHideEmpty);
        conf.OHideEmpty = hasParamValue.Value != null || conf.OHideEmpty;
        if (hasParamValue.Value != null) conf.HideEmpty = hasParamValue.Value.HideEmpty;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OUseColumnScroll);
        conf.OUseColumnScroll = hasParamValue.Value != null || conf.OUseColumnScroll;
        if (hasParamValue.Value != null) conf.UseColumnScroll = hasParamValue.Value.UseColumnScroll;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OCalculateTotal);
        conf.OCalculateTotal = hasParamValue.Value != null || conf.OCalculateTotal;
        if (hasParamValue.Value != null) conf.CalculateTotal = hasParamValue.Value.CalculateTotal;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OSortType);
        conf.OSortType = hasParamValue.Value != null || conf.OSortType;
        if (hasParamValue.Value != null) conf.SortType = hasParamValue.Value.SortType;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OAssignNotify);
        conf.OAssignNotify = hasParamValue.Value != null || conf.OAssignNotify;
        if (hasParamValue.Value != null) conf.AssignNotify = hasParamValue.Value.AssignNotify;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OAvatarUrlFormat);
        conf.OAvatarUrlFormat = hasParamValue.Value != null || conf.OAvatarUrlFormat;
        if (hasParamValue.Value != null) conf.AvatarUrlFormat = hasParamValue.Value.AvatarUrlFormat;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OOpenByDbClick);
        conf.OOpenByDbClick = hasParamValue.Value != null || conf.OOpenByDbClick;
        if (hasParamValue.Value != null) conf.OpenByDbClick = hasParamValue.Value.OpenByDbClick;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OUseSPForm);
        conf.OUseSPForm = hasParamValue.Value != null || conf.OUseSPForm;
        if (hasParamValue.Value != null) conf.UseSPForm = hasParamValue.Value.UseSPForm;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OAllowEditFromCard);
        conf.OAllowEditFromCard = hasParamValue.Value != null || conf.OAllowEditFromCard;
        if (hasParamValue.Value != null) conf.AllowEditFromCard = hasParamValue.Value.AllowEditFromCard;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OCardFieldsHideEmpty);
        conf.OCardFieldsHideEmpty = hasParamValue.Value != null || conf.OCardFieldsHideEmpty;
        if (hasParamValue.Value != null) conf.CardFieldsHideEmpty = hasParamValue.Value.CardFieldsHideEmpty;
        hasParamValue = gConfigs.LastOrDefault(cnfPair => cnfPair.Key > lastCompleteConfigID && cnfPair.Value.OCalloutFieldsHideEmpty);
        conf.OCalloutFieldsHideEmpty = hasParamValue.Value!= null || conf.OCalloutFieldsHideEmpty;
        if (hasParamValue.Value != null) conf.CalloutFieldsHideEmpty = hasParamValue.Value.CalloutFieldsHideEmpty;
        // When the base is the farm itself no key is larger, so every field keeps the farm's
        // value.
        return conf;
    }
    /// <summary>
    /// Writes to the farm bag or to the current context web, not the web given to the constructor;
    /// the Update call persists the edited bag.
    /// </summary>
    internal void SaveGlobalConfig(bool isFarmProps, Prirador.KanbanTaskManager.Configuration.GlobalConfig conf)
    {
        SetGlobalConfig((isFarmProps ? Microsoft.SharePoint.Administration.SPFarm.Local.Properties :
            Microsoft.SharePoint.SPContext.Current.Web.AllProperties), conf);
        if (isFarmProps)
            Microsoft.SharePoint.Administration.SPFarm.Local.Update();
        else
            Microsoft.SharePoint.SPContext.Current.Web.Update();
    }
    /// <summary>
    /// A non-null config is marked IsConfigured and stored as serialized text, replacing any
    /// previous value; a null config removes the key so the scope falls back to defaults.
    /// </summary>
    private void SetGlobalConfig(Hashtable props, Prirador.KanbanTaskManager.Configuration.GlobalConfig cfg)
    {
        if (cfg != null)
        {
            // Marking IsConfigured makes GetGlobalConfig keep the stored FollowSettings on later
            // reads instead of forcing it true.
            cfg.IsConfigured = true;
            var cfg2Json = SerializeHelper.Serialize(cfg);
            if (props.ContainsKey(wrsDb))
                props[wrsDb] = cfg2Json;
            else
                props.Add(wrsDb, cfg2Json);
            return;
        };
        if (props.ContainsKey(wrsDb))
            props.Remove(wrsDb);
    }
    /// <summary>
    /// Returns the scope's stored config or, when the key is absent or its value null, a default
    /// that follows settings.
    /// </summary>
    private Prirador.KanbanTaskManager.Configuration.GlobalConfig GetGlobalConfig(Hashtable props)
    {
        if (props.ContainsKey(wrsDb))
        {
            object cfg = props[wrsDb];
            if (cfg != null)
            {
                var processedConfig = SerializeHelper.Deserialize<GlobalConfig>(cfg.ToString());
                // A stored config not marked as configured is treated as following settings, so it
                // cannot become the merge base.
                if (!processedConfig.IsConfigured)
                {
                    processedConfig.FollowSettings = true;
                }
                return processedConfig;
            }
        }

        // Unsaved scopes get these defaults with FollowSettings true, so MergeConfigs passes over
        // them when choosing the base.
        return new GlobalConfig
        {
            FollowSettings = true,
            AllowDrag = true,
            AllowCreateNewItem = true,
            AllowFastCreateNewItem = true,
            AllowEditFromCard = true,
            ShowDefaultDroppingDialog = true,
            DisableDragDrop = false,
            UseHorizontalScroll = true,
            HideEmpty = false,
            UseColumnScroll = false,
            FirstDayOfWeek = 0,
            AssignNotify = true
        };
    }
}
