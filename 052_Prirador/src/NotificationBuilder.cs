/*
 * Collects the e-mail notifications to send when a board item is updated. It draws on three
 * sources: the item's watcher records, the board's notification rules and its assignment setting.
 * The constructor keeps the web, the event properties and the item as it was before the change.
 * BuildNotifications reads new values from the event's AfterProperties and old ones from that
 * stored item. It handles system rules, then custom rules, then assignment changes, then watchers,
 * all appending to one list with no de-duplication across sources, so one address may get several
 * notifications.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Notifications;

class NotificationBuilder : INotificationProvider
{
	private SPItemEventProperties itemEventProperties;
	/// <summary>
	/// Item state before the update; it supplies old field values, the version history and the
	/// author.
	/// </summary>
	private SPListItem beforeItem;
	private SPWeb web;

	/// <summary>
	/// All three arguments are required; Guard rejects a null one before any field is set, so
	/// BuildNotifications can use them without checks.
	/// </summary>
	internal NotificationBuilder(SPWeb web, SPItemEventProperties itemEventProperties, SPListItem beforeItem)
	{
		Guard.ThrowIfNull(web, "SPWeb");
		Guard.ThrowIfNull(itemEventProperties, "ItemEventProperties");
		Guard.ThrowIfNull(beforeItem, "BeforeItem");

		this.web = web;
		this.itemEventProperties = itemEventProperties;
		this.beforeItem = beforeItem;
	}

	public IEnumerable<IBoardSettings> BuildNotifications(string newComment, BoardConfig boardConfig)
	{
		Guard.ThrowIfNull(boardConfig, "BoardConfig");

		var notifications = new List<IBoardSettings>();

		// Both start empty so the watcher step at the end still works when no watcher data is
		// returned.
		IEnumerable<string> watchers = new List<string>();
		IEnumerable<string> CommentWatchers = new List<string>();

		var watchersListData = new ItemWatcherService(web.Site).GetWatchersInfo(web.ServerRelativeUrl, itemEventProperties.ListId, beforeItem.ID);
		var unwatchers = new List<string>();

		if (watchersListData != null && watchersListData.Count() > 0)
		{
			// Records are split by two flags: neither flag means a watcher of all updates, the
			// comment flag alone means a watcher of comments only, and the unwatcher flag alone
			// marks an opt-out. A record with both flags lands in none of the groups, and blank
			// emails are dropped from each.
			watchers = watchersListData.Where(x => !x.isCommentWatcher && !x.isCommentUnwatcher).Select(x => x.email).Where(x => !string.IsNullOrEmpty(x));
			CommentWatchers = watchersListData.Where(x => x.isCommentWatcher && !x.isCommentUnwatcher).Select(x => x.email).Where(x => !string.IsNullOrEmpty(x));
			unwatchers = watchersListData.Where(x => !x.isCommentWatcher && x.isCommentUnwatcher).Select(x => x.email).Where(x => !string.IsNullOrEmpty(x)).ToList();
		}

		if (boardConfig.NotificationsDefinition != null)
		{
			TraceProvider.WriteLogInfo("NotificationsDefinition-Update");
			if (boardConfig.NotificationsDefinition.Rules != null)
			{
				TraceProvider.WriteLogInfo(string.Format("Rules ({0})", boardConfig.NotificationsDefinition.Rules.Count()));

				// Descending order on a bool puts IsSystem rules first, so system rules are
				// evaluated before custom ones.
				foreach (var rule in boardConfig.NotificationsDefinition.Rules.OrderByDescending(x => x.IsSystem))
				{
					// The per-rule try keeps one failing rule from stopping the rest; the
					// exception is only traced.
					try
					{

						TraceProvider.WriteLogInfo("rule '" + rule.Name + "'");
						NotificationType notificationType = NotificationType.General;
						if (rule.IsSystem) //"system" rules (it's dependant to switch in board designer)
						{
							if (!rule.IsDisabled)
							{
								TraceProvider.WriteLogInfo("System Rule ValidFor");
								var chosenUsers = new List<string>();

								switch (rule.NotificationType)
								{
									case NotificationRuleType.NewCommentAllCommentators:
										// Each system case fires only when the board names a
										// comments field and this update sets it to non-blank
										// text; otherwise chosenUsers stays empty and the rule
										// adds nothing.
										if (!string.IsNullOrWhiteSpace(boardConfig.CommentsFieldName)
											&& itemEventProperties.AfterProperties[boardConfig.CommentsFieldName] != null
											&& !string.IsNullOrWhiteSpace((string)itemEventProperties.AfterProperties[boardConfig.CommentsFieldName]))
										{
											notificationType = NotificationType.Comments;
											var versions = beforeItem.Versions;
											TraceProvider.WriteLogInfo("foreach versions; ");
											if (!string.IsNullOrWhiteSpace(boardConfig.CommentsFieldName))
											{
												// Every version that has the comments field set adds
												// its creator once, so earlier commenters are the
												// editors of versions that carry a comment.
												foreach (SPListItemVersion version in versions)
												{
													if (version[boardConfig.CommentsFieldName] != null && !string.IsNullOrEmpty(version[boardConfig.CommentsFieldName].ToString()))
													{
														var author = version.CreatedBy.User.Email;
														// Repeats are skipped, e.g. three commented versions
														// by two editors add two addresses.
														if (!chosenUsers.Any(x => x == author))
														{
															chosenUsers.Add(author);
														}
													}
												}
											}
										}
										break;
									case NotificationRuleType.NewCommentAssingedTo:
										if (!string.IsNullOrWhiteSpace(boardConfig.CommentsFieldName)
											&& itemEventProperties.AfterProperties[boardConfig.CommentsFieldName] != null
											&& !string.IsNullOrWhiteSpace((string)itemEventProperties.AfterProperties[boardConfig.CommentsFieldName]))
										{
											notificationType = NotificationType.Comments;
											// The assignee from the update wins and the stored
											// value is the fallback; no old user is passed here,
											// unlike the assignment step below.
											var approver = itemEventProperties.AfterProperties[boardConfig.UserField] != null ? itemEventProperties.AfterProperties[boardConfig.UserField].ToString() : beforeItem[boardConfig.UserField];
											chosenUsers.AddRange(boardConfig.NotificationsDefinition.GetNotifyRecipients(web, null, (approver ?? "").ToString()));
										}
										break;
									case NotificationRuleType.NewCommentCreatedBy:
										if (!string.IsNullOrWhiteSpace(boardConfig.CommentsFieldName)
											&& itemEventProperties.AfterProperties[boardConfig.CommentsFieldName] != null
											&& !string.IsNullOrWhiteSpace((string)itemEventProperties.AfterProperties[boardConfig.CommentsFieldName]))
										{
											notificationType = NotificationType.Comments;
											// Author is read from the stored item, not from the
											// update.
											var author = beforeItem["Author"];
											chosenUsers.AddRange(boardConfig.NotificationsDefinition.GetNotifyRecipients(web, null, (author ?? "").ToString()));
										}
										break;
									case NotificationRuleType.NewCommentMention:
										if (!string.IsNullOrWhiteSpace(boardConfig.CommentsFieldName)
											&& itemEventProperties.AfterProperties[boardConfig.CommentsFieldName] != null
											&& !string.IsNullOrWhiteSpace((string)itemEventProperties.AfterProperties[boardConfig.CommentsFieldName]))
										{
											notificationType = NotificationType.Comments;
											// Recipients are the link titles extracted from the
											// new comment text.
											chosenUsers.AddRange(RuleNotificationEmail.ExtractLinkTitles((string)itemEventProperties.AfterProperties[boardConfig.CommentsFieldName]));
										}
										break;
								}

								// Opt-outs are applied only when the rule lets users unsubscribe,
								// and blank entries are skipped before a notification is made.
								foreach (var email in chosenUsers.Where(x => !rule.UsersCanUnsubscribe || !unwatchers.Contains(x)))
								{
									TraceProvider.WriteLogInfo("recipient:'" + email + "'");
									if (!string.IsNullOrWhiteSpace(email))
									{
										notifications.Add(new RuleNotificationEmail(boardConfig, this.itemEventProperties, this.beforeItem, rule, email, newComment, notificationType));
									}
								};
							}
						}
						else //custom rules
						{
							// A custom rule needs to be actionable and to match this change
							// through IsValidFor.
							if (rule.IsActionable && rule.IsValidFor(itemEventProperties, beforeItem, web))
							{
								TraceProvider.WriteLogInfo("Rule Recipient Users/Fields");
								var chosenUsers = BoardExtensions.ExpandToEmails(rule.Users, web, itemEventProperties.AfterProperties, beforeItem);

								TraceProvider.WriteLogInfo("Rule UseAssignedUser");
								if (rule.UseAssignedUser)
								{
									// The assigned user is added only when the user field has a
									// value in the update or on the stored item, with the update's
									// value taking precedence.
									if (itemEventProperties.AfterProperties[boardConfig.UserField] != null || beforeItem[boardConfig.UserField] != null)
									{
										// The cast expects UserField to be a user field on the
										// list; if it throws, the per-rule catch traces it and the
										// rule sends nothing.
										var field = (SPFieldUser)itemEventProperties.List.Fields.GetFieldByInternalName(boardConfig.UserField);
										var user = (itemEventProperties.AfterProperties[boardConfig.UserField] ?? beforeItem[boardConfig.UserField]) ?? "";
										var userValue = user.ToString();
										if (!string.IsNullOrWhiteSpace(userValue))
										{
											chosenUsers.AddRange(FieldHelper.GetUserFieldUserEmail(field, userValue));
										}

									}
								}
								TraceProvider.WriteLogInfo("Users=[" + string.Join("; ", rule.Users.Select(x => x.fullLogin + "," + x.email)) + "]");

								// Distinct removes repeats between rule users and the assignee;
								// the unwatcher list is not applied to custom rules.
								foreach (var email in chosenUsers.Distinct())
								{
									notifications.Add(new RuleNotificationEmail(boardConfig, this.itemEventProperties, this.beforeItem, rule, email, newComment, NotificationType.General));
								}

							}
						}
					}
					catch (Exception ex)
					{
						TraceProvider.WriteTrace(ex);
					}
				}
			}

			TraceProvider.WriteLogInfo("AssignNotify-Update");
			// Assignment notices need a new assignee in AfterProperties; an update that leaves the
			// user field untouched sends none.
			if (boardConfig.NotificationsDefinition.AssignNotify)
			{
				try
				{
					TraceProvider.WriteLogInfo("board.UserField=" + boardConfig.UserField);
					var oldUser = beforeItem[boardConfig.UserField];
					TraceProvider.WriteLogInfo("Old assignee=" + (oldUser?.ToString()));
					string newUser = null;

					TraceProvider.WriteLogInfo("Check new assignee");

					if (itemEventProperties.AfterProperties[boardConfig.UserField] != null)
					{
						TraceProvider.WriteLogInfo("New assignee=" + itemEventProperties.AfterProperties[boardConfig.UserField]?.ToString() ?? "");
						newUser = itemEventProperties.AfterProperties[boardConfig.UserField] != null ? itemEventProperties.AfterProperties[boardConfig.UserField].ToString() : String.Empty;
					}
					else
					{
						TraceProvider.WriteLogInfo("New assignee=is empty");
					}

					if (!string.IsNullOrEmpty(newUser))
					{
						// Recipients are computed from both the old and the new assignee value.
						var emails = boardConfig.NotificationsDefinition.GetNotifyRecipients(web, oldUser, newUser);
						TraceProvider.WriteLogInfo("emails=[" + string.Join("; ", emails.Select(x => x)) + "]");
						if (emails.Count() > 0)
						{
							// Blank addresses returned for the assignment are skipped.
							foreach (var email in emails.Where(x => !string.IsNullOrWhiteSpace(x)))
							{
								TraceProvider.WriteLogInfo("notifications.Add " + email);
								notifications.Add(new AssigneeEmailNotification(boardConfig, this.itemEventProperties, this.beforeItem, email, newComment, false));
								TraceProvider.WriteLogInfo("notifications.Add done");
							}
						}
					}
				}
				catch (Exception ex)
				{
					TraceProvider.WriteTrace(ex);
				}
			}
		}

		TraceProvider.WriteLogInfo("Watchers-Update");
		// The watcher step is skipped when the board disables watchers or nobody watches.
		if (!boardConfig.DisableWatchers && ((watchers.Count() + CommentWatchers.Count()) > 0))
		{
			if (watchers.Count() > 0)
			{
				foreach (var user in watchers)
				{
					// Plain watchers get a general notice on every update, whether or not it
					// carries a comment.
					notifications.Add(new WatcherNotificationEmail(boardConfig, this.itemEventProperties, this.beforeItem, user, newComment, NotificationType.General));
				}
			}
			// Comment watchers are notified only when this update carries non-blank comment text;
			// the as-cast yields null for a non-string value, which counts as blank.
			if (!string.IsNullOrEmpty(boardConfig.CommentsFieldName) && !string.IsNullOrWhiteSpace(this.itemEventProperties.AfterProperties[boardConfig.CommentsFieldName] as string) && CommentWatchers.Count() > 0)
			{
				foreach (var user in CommentWatchers)
				{
					notifications.Add(new WatcherNotificationEmail(boardConfig, this.itemEventProperties, this.beforeItem, user, newComment, NotificationType.Comments));
				}
			}
		}

		// The list may be empty when no rule, assignment or watcher applies.
		return notifications;
	}
}
