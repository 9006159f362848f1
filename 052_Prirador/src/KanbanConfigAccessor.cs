/*
 * Reads, upgrades and writes the JSON configuration and personal filter string stored on a Kanban
 * web part inside a page file. The constructor strips fragments from the page URL and web part id
 * and records the site and web ids. LoadConfig parses the stored string and then runs the version
 * 2, 4 and 5 migrations in that order. Each migration that applies writes the result back at once
 * through SaveConfig. The filter methods reopen the site by id under elevated privileges, while
 * the configuration methods work on the SPWeb passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Prirador.KanbanTaskManager;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.Configuration.v3;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

internal class KanbanConfigAccessor
{
	/// <summary>
	/// Page URL with anything after '#' or an encoded '%23' removed, so "/SitePages/Board.aspx#b"
	/// becomes "/SitePages/Board.aspx".
	/// </summary>
	private string sourceUrl;

	/// <summary>
	/// Web part id with any '#' suffix removed; it is the key into the page's web part collection.
	/// </summary>
	private string webPartId;

	/// <summary>
	/// The site and web ids are kept so the elevated delegates can open their own SPSite and SPWeb
	/// rather than use the caller's objects.
	/// </summary>
	private Guid siteId;

	private Guid webId;

	private SPWeb web;

	private SPWeb Web
	{
		get
		{
			return web;
		}
		set
		{
			web = value;
		}
	}

	internal KanbanConfigAccessor(SPWeb web, string sourceUrl, string webPartId)
	{
		Guard.ThrowIfNullOrEmpty(sourceUrl, "SourceUrl");
		Guard.ThrowIfNullOrEmpty(webPartId, "webPartId");
		string source = sourceUrl.Split(new char[1] { '#' }).First();
		source = source.Split(new string[1] { "%23" }, StringSplitOptions.None).First();
		this.sourceUrl = source;
		this.webPartId = webPartId.Split(new char[1] { '#' })[0];
		Web = web;
		siteId = web.Site.ID;
		webId = web.ID;
	}

	/// <summary>
	/// Static read that needs no instance: it gives an empty string when the file does not exist or
	/// the id does not name a KanbanWebPart.
	/// </summary>
	internal static string GetConfigString(SPWeb web, string sourceUrl, string webPartId)
	{
		Guard.ThrowIfNull(web, "Web");
		Guard.ThrowIfNullOrEmpty(sourceUrl, "SourceUrl");
		Guard.ThrowIfNullOrEmpty(webPartId, "webPartId");
		string source = sourceUrl.Split(new char[1] { '#' }).First();
		source = source.Split(new string[1] { "%23" }, StringSplitOptions.None).First();
		SPFile file = web.GetFile(source);
		string text = string.Empty;
		if (file.Exists)
		{
			SPLimitedWebPartManager limitedWebPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
			KanbanWebPart kanbanWebPart = limitedWebPartManager.WebParts[webPartId] as KanbanWebPart;
			if (kanbanWebPart != null)
			{
				text = kanbanWebPart.ConfigString;
			}
			limitedWebPartManager.Dispose();
		}
		return text;
	}

	/// <summary>
	/// Puts every condition in block 1 and numbers the groups from 1 upward in list order, so three
	/// conditions end up as groups 1, 2 and 3. An empty list is left unchanged.
	/// </summary>
	private void NormalizeConditionGroups(List<CamlCondition> conditions)
	{
		int block = 1;
		int group = 1;
		if (conditions.Any())
		{
			conditions[0].Block = block;
			conditions[0].Group = group;
			for (int i = 1; i < conditions.Count(); i++)
			{
				group++;
				conditions[i].Group = group;
				conditions[i].Block = block;
			}
		}
	}

	/// <summary>
	/// Runs only for configurations below version 2. It renumbers the conditions of filters, style
	/// rules and notification rules, then saves the result immediately.
	/// </summary>
	private void MigrateToVersion2(BoardConfig config)
	{
		if (config.Version < 2)
		{
			config.Version = 2;
			foreach (FilterDefinition filter in config.Filters)
			{
				this.NormalizeConditionGroups(filter.Conditions);
			}
			foreach (StyleRuleDefinition style in config.Styles)
			{
				this.NormalizeConditionGroups(style.Conditions);
			}
			foreach (NotificationRule rule in config.NotificationsDefinition.Rules)
			{
				this.NormalizeConditionGroups(rule.CamlConditions);
			}
			string text = config.ToJson();
			this.SaveConfig(text);
		}
	}

	private void MigrateTodayConditions(string name, List<CamlCondition> conditions)
	{
		// Both spellings of the two-day rule name get the same treatment.
		bool isDueInTwoDays = name == "DueDate is less than 2 days" || name == "DueDate is less than in 2 days";
		for (int i = 0; i < conditions.Count(); i++)
		{
			CamlCondition camlCondition = conditions[i];
			string text = camlCondition.Value;
			if (string.IsNullOrEmpty(text))
			{
				continue;
			}
			if (text.ToLower() == "@today")
			{
				// This is the default for a bare "@Today". The checks below then replace it for
				// the overdue and two-day rules.
				camlCondition.Value = "1;days;after;today";
				if (name == "Overdue")
				{
					camlCondition.Value = "1;days;before;today";
					camlCondition.Operator = "Leq";
				}
				if (isDueInTwoDays && camlCondition.Operator == "Lt")
				{
					camlCondition.Value = "2;days;after;today";
					camlCondition.Operator = "Leq";
				}
				if (isDueInTwoDays && camlCondition.Operator == "Geq")
				{
					camlCondition.Value = "0;days;after;today";
				}
			}
			else if (text.ToLower().IndexOf("@today") >= 0)
			{
				if (text == "@Today + 48")
				{
					camlCondition.Value = string.Format("2;days;after;today");
					camlCondition.Operator = "Leq";
				}
				else
				{
					// The unit is taken from the end of the trimmed text, so anything that does
					// not end in "hours" counts as days.
					bool isHours = text.TrimEnd().ToLower().EndsWith("hours");
					string offset = text.ToLower().Replace("@today", string.Empty).Replace("days", string.Empty)
						.Replace("hours", string.Empty)
						.Trim();
					if (!string.IsNullOrEmpty(offset))
					{
						offset = offset.Replace(" ", string.Empty);
						// Text that does not parse after the spaces are removed is left unchanged.
						// A zero amount yields "before", because only amounts above 0 map to
						// "after".
						if (int.TryParse(offset, out var amount))
						{
							camlCondition.Value = string.Format("{0};{1};{2};today", Math.Abs(amount), isHours ? "hours" : "days", (amount > 0) ? "after" : "before");
						}
					}
				}
			}
		}
		// The added lower bound reuses the field and block of the single existing condition and
		// takes the next group number. This relies on the version 2 renumbering having run first.
		if (name == "Due in the next 7 days" && conditions.Count == 1)
		{
			conditions.Add(new CamlCondition
			{
				Block = conditions[0].Block,
				Group = conditions[0].Group + 1,
				Field = conditions[0].Field,
				Operator = "Geq",
				Value = "0;days;after;today"
			});
		}
		if (name == "Due in 30 days" && conditions.Count == 1)
		{
			conditions[0].Operator = "Leq";
			conditions.Add(new CamlCondition
			{
				Block = conditions[0].Block,
				Group = conditions[0].Group + 1,
				Field = conditions[0].Field,
				Operator = "Geq",
				Value = "0;days;after;today"
			});
		}
		if (name == "Overdue" && conditions.Count == 2)
		{
			// For the overdue rule with two conditions, the IsNotNull check is dropped and only
			// the date comparison is kept.
			int index = conditions.FindIndex(x => x.Operator == "IsNotNull");
			if (index >= 0)
			{
				conditions.RemoveAt(index);
			}
		}
	}

	/// <summary>
	/// Runs only below version 4 and hands each rule's name to MigrateTodayConditions, because
	/// several rewrites depend on the rule name.
	/// </summary>
	private void MigrateToVersion4(BoardConfig config)
	{
		if (config.Version < 4)
		{
			config.Version = 4;
			foreach (FilterDefinition filter in config.Filters)
			{
				this.MigrateTodayConditions(filter.Name, filter.Conditions);
			}
			foreach (StyleRuleDefinition style in config.Styles)
			{
				this.MigrateTodayConditions(style.Name, style.Conditions);
			}
			foreach (NotificationRule rule in config.NotificationsDefinition.Rules)
			{
				this.MigrateTodayConditions(rule.Name, rule.CamlConditions);
			}
			string text = config.ToJson();
			this.SaveConfig(text);
		}
	}

	private void MigrateToVersion5(BoardConfig config)
	{
		if (config.Version < 5)
		{
			config.Version = 5;
			// Column scroll is turned on only when the board has more than one swimlane.
			config.Swimlanes.useColumnScroll = config.Swimlanes.Lanes.Count() > 1;
			string text = config.ToJson();
			this.SaveConfig(text);
		}
	}

	/// <summary>
	/// The web's AllowUnsafeUpdates flag is switched on for the duration and restored afterwards,
	/// because each migration may write to the page. An empty stored string returns a default
	/// KanbanConfig, and no migration or save happens in that case.
	/// </summary>
	internal KanbanConfig LoadConfig()
	{
		bool allowUnsafeUpdates = Web.AllowUnsafeUpdates;
		Web.AllowUnsafeUpdates = true;
		SPFile file = Web.GetFile(sourceUrl.Replace("%2F", "/"));
		Guard.ThrowIfFileMissing(file);
		string configString = (file.GetLimitedWebPartManager(PersonalizationScope.Shared).WebParts[webPartId] as KanbanWebPart).ConfigString;
		if (string.IsNullOrEmpty(configString))
		{
			Web.AllowUnsafeUpdates = allowUnsafeUpdates;
			return new KanbanConfig();
		}
		KanbanConfig kanbanConfig = KanbanConfigLoader.LoadConfig(Web.Url, configString, webPartId);
		this.MigrateToVersion2(kanbanConfig.Configuration);
		this.MigrateToVersion4(kanbanConfig.Configuration);
		this.MigrateToVersion5(kanbanConfig.Configuration);
		Web.AllowUnsafeUpdates = allowUnsafeUpdates;
		return kanbanConfig;
	}

	/// <summary>
	/// Returns the stored id when it names a Kanban part with a non-blank configuration. Otherwise
	/// it tries the same id with "_ControlZone_" replaced by "_cswpAccessibleLabelContextual_". If
	/// neither matches, it makes a fresh "Kan_" id from a new GUID.
	/// </summary>
	internal string ResolveWebPartName()
	{
		SPFile file = Web.GetFile(sourceUrl);
		Guard.ThrowIfFileMissing(file);
		SPLimitedWebPartManager limitedWebPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
		if (limitedWebPartManager.WebParts[webPartId] is KanbanWebPart kanbanWebPart && !string.IsNullOrWhiteSpace(kanbanWebPart.ConfigString))
		{
			return webPartId;
		}
		string text = webPartId.Replace("_ControlZone_", "_cswpAccessibleLabelContextual_");
		kanbanWebPart = limitedWebPartManager.WebParts[text] as KanbanWebPart;
		if (kanbanWebPart != null)
		{
			return text;
		}
		return "Kan_" + Guid.NewGuid().ToString();
	}

	/// <summary>
	/// The result is set inside the elevated delegate through the captured variable. A part whose
	/// filter string is null yields "{}".
	/// </summary>
	internal string LoadMyFilters()
	{
		string result = "{ }";
		SPSecurity.RunWithElevatedPrivileges(delegate
		{
			using SPSite sPSite = new SPSite(siteId);
			using SPWeb sPWeb = sPSite.OpenWeb(webId);
			sPWeb.AllowUnsafeUpdates = true;
			SPFile file = sPWeb.GetFile(sourceUrl);
			Guard.ThrowIfFileMissing(file);
			SPLimitedWebPartManager limitedWebPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
			KanbanWebPart kanbanWebPart = limitedWebPartManager.WebParts[webPartId] as KanbanWebPart;
			result = kanbanWebPart.MyFiltersString ?? "{}";
			sPWeb.AllowUnsafeUpdates = false;
			limitedWebPartManager.Dispose();
		});
		return result;
	}

	/// <summary>
	/// Rejects a null or empty configuration. If the first save throws, any existing checkout is
	/// checked in as a minor version. The file is then checked out, the part is reloaded from a new
	/// manager, saved again and checked in as a major version.
	/// </summary>
	internal void SaveConfig(string config)
	{
		Guard.ThrowIfNullOrEmpty(config, "config");
		bool allowUnsafeUpdates = Web.AllowUnsafeUpdates;
		Web.AllowUnsafeUpdates = true;
		SPFile file = Web.GetFile(sourceUrl.Replace("%2F", "/"));
		Guard.ThrowIfFileMissing(file);
		SPLimitedWebPartManager limitedWebPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
		KanbanWebPart kanbanWebPart = limitedWebPartManager.WebParts[webPartId] as KanbanWebPart;
		kanbanWebPart.ConfigString = config;
		try
		{
			limitedWebPartManager.SaveChanges(kanbanWebPart);
		}
		catch (Exception)
		{
			if (file.CheckedOutByUser != null)
			{
				file.CheckIn("Set Kanban Config", SPCheckinType.MinorCheckIn);
				file.Update();
			}
			file.CheckOut();
			file.Update();
			limitedWebPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
			kanbanWebPart = limitedWebPartManager.WebParts[webPartId] as KanbanWebPart;
			kanbanWebPart.ConfigString = config;
			limitedWebPartManager.SaveChanges(kanbanWebPart);
			file.CheckIn("Set Kanban Config", SPCheckinType.MajorCheckIn);
			file.Update();
		}
		finally
		{
			// This disposes whichever manager is current, which is the recreated one when the
			// retry path ran.
			limitedWebPartManager.Dispose();
		}
		Web.AllowUnsafeUpdates = allowUnsafeUpdates;
	}

	/// <summary>
	/// Runs under elevated privileges on a web reopened by id, so the personal filter string is
	/// written through the elevated site and web opened here.
	/// </summary>
	internal void SaveMyFilters(string filters)
	{
		Guard.ThrowIfNullOrEmpty(filters, "PersonalFilters");
		SPSecurity.RunWithElevatedPrivileges(delegate
		{
			using SPSite sPSite = new SPSite(siteId);
			using SPWeb sPWeb = sPSite.OpenWeb(webId);
			sPWeb.AllowUnsafeUpdates = true;
			SPFile file = sPWeb.GetFile(sourceUrl);
			Guard.ThrowIfFileMissing(file);
			SPLimitedWebPartManager limitedWebPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
			KanbanWebPart kanbanWebPart = limitedWebPartManager.WebParts[webPartId] as KanbanWebPart;
			kanbanWebPart.MyFiltersString = filters;
			limitedWebPartManager.SaveChanges(kanbanWebPart);
			sPWeb.AllowUnsafeUpdates = false;
			limitedWebPartManager.Dispose();
		});
	}

	/// <summary>
	/// Adds a KanbanWebPart with an empty configuration to "WebPartZone_TopLeft" only when no part
	/// on the page has the stored id. Because the configuration is empty, a later LoadConfig
	/// returns the default configuration.
	/// </summary>
	internal void EnsureWebPart()
	{
		SPFile file = Web.GetFile(sourceUrl);
		Guard.ThrowIfFileMissing(file);
		SPLimitedWebPartManager limitedWebPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
		WebPart webPart = limitedWebPartManager.WebParts.Cast<WebPart>().Select(delegate(WebPart x)
		{
			return x;
		})
			.FirstOrDefault(this.IsTargetWebPart);
		if (webPart == null)
		{
			webPart = new KanbanWebPart
			{
				ID = webPartId,
				ConfigString = string.Empty
			};
			limitedWebPartManager.AddWebPart(webPart, "WebPartZone_TopLeft", 1);
		}
		limitedWebPartManager.Dispose();
	}

	private bool IsTargetWebPart(WebPart webPart)
	{
		return webPart.ID == webPartId;
	}
}
