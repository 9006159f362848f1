/*
 * Holds the stored notification, overdue and permission settings of a board, and decides whether a
 * SharePoint item event triggers a notification rule. NotificationRule.IsValidFor compares each
 * condition's value before the event, read from the list item, with the value after it, read from
 * the event's after-properties. Within a group a single passing condition is enough, every group
 * of a block must pass, and the first passing block makes the rule fire. User values pass through
 * ParseUsers, which resolves login names or numeric ids against the web into formatted values
 * joined by ";#". NotificationsDefinition.GetNotifyRecipients reuses ParseUsers to turn a user
 * string into recipient strings.
 */
using Microsoft.SharePoint;
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Prirador.KanbanTaskManager.Helpers;
using System.Linq;
using Prirador.KanbanTaskManager.Entities;


namespace Prirador.KanbanTaskManager.Configuration.v3
{
	/// <summary>
	/// A stored notification rule: IsValidFor evaluates CamlConditions, and IsActionable checks
	/// Users, UseAssignedUser and Recipientfield as the recipient sources.
	/// </summary>
	[KnownType(typeof(CamlCondition))]
	[DataContract]
	public class NotificationRule
	{
		[DataMember(Name="name")]
		public string Name { get; set; }
		[DataMember(Name="message")]
		public string Message { get; set; }		

		[DataMember(Name="camlConditions")]
		public List<CamlCondition> CamlConditions { get; set; }

		[DataMember(Name="users")]
		public List<UserData> Users { get; set; }

		[DataMember(Name = "useAssignedUser")]
		public bool UseAssignedUser { get; set; }

		[DataMember(Name = "recipientfield")]
		public string Recipientfield { get; set; }

		[DataMember(Name = "isDisabled")]
		public bool IsDisabled { get; set; }

		[DataMember(Name="ignoreOtherChanges")]
		public bool IgnoreOtherChanges { get; set; }

		[DataMember(Name="usersCanUnsubscribe")]
		public bool UsersCanUnsubscribe { get; set; }
		[DataMember(Name="isSystem")]
		public bool IsSystem { get; set; }
		
		[DataMember(Name="hideConditions")]
		public bool HideConditions { get; set; }
		[DataMember(Name="hideMessage")]
		public bool HideMessage { get; set; }
		[DataMember(Name="hideUsers")]
		public bool HideUsers { get; set; }

		[DataMember(Name="notificationType")]
		public NotificationRuleType NotificationType { get; set; }

		[IgnoreDataMember]
		internal bool IsActionable
		{
			// CamlConditions must be non-null here, while Users is read only when UseAssignedUser
			// is false.
			get { return CamlConditions.Count > 0 && (UseAssignedUser || Users.Count > 0 || !string.IsNullOrWhiteSpace(Recipientfield)); }
		}

		/// <summary>
		/// Returns whether the event in properties satisfies this rule; item holds the values
		/// before the change and may be null, and web supplies the time zone and user lookups.
		/// </summary>
		internal bool IsValidFor(SPItemEventProperties properties, SPListItem item, SPWeb web)
		{
			TraceProvider.WriteLogInfo("ValidFor " + Name);
			var afterProperties = properties.AfterProperties;
			// UTC offset of the web's regional time zone at this moment, passed to every
			// MatchesValues call.
			var offset = TimeZoneResolver.GetTimeZoneById((int)web.RegionalSettings.TimeZone.ID).GetUtcOffset(DateTime.UtcNow);
			var isCreate = false;

			// Stops at the first condition whose name is null or the first GUID-like name, or
			// whose field has a value before or after the event; conditions on the second
			// GUID-like name never set the flag through a field value.
			foreach(CamlCondition condition in CamlConditions)
			{
				//Creation
				var conditionField = StringExtensions.DecodeEncodedName(condition.Field.InternalName);
				isCreate |= (condition.Field.InternalName == "3e267b88-6ea0-4789-8037-cb6cd2bfb5fb"
					|| condition.Field.InternalName == null
					|| condition.Field.InternalName != "7FA0DF27-AAF2-4565-9F86-D658D96756A5" && afterProperties[conditionField] != null
					|| item != null && condition.Field.InternalName != "7FA0DF27-AAF2-4565-9F86-D658D96756A5" && item[condition.Field.InternalName] != null);
				if (isCreate)
					break;
			}
			if(isCreate)
			{
				// Blocks are visited in the order their key first appears in CamlConditions, and
				// groups inside a block likewise.
				foreach(var t in CamlConditions.GroupBy(c=>c.Block).Select(y=>new {Key = y.Key, Value = y.Select(x=>x)}))
				{
					var conditionsGroup = t.Value.ToList();
					var isGroupValid = true;
					var isNotLastBlock = true;
					// Stays true only while IgnoreOtherChanges is set and every condition examined
					// so far in this block kept the same old and new text, so with that flag a
					// block must see at least one changed value to fire; reset for each block.
					var ignoreValid = true;
					foreach (var tt in conditionsGroup.GroupBy(c=>c.Group).Select(y=>new {Key = y.Key, Value = y.Select(x=>x)}))
					{
						// The inner GroupBy already holds the block's list, so replacing the
						// variable does not change which groups are enumerated.
						conditionsGroup = tt.Value.ToList();
						var i = 0;
						var isBlockValid = false;
						// Tries the group's conditions in order and stops at the first that
						// passes; if none passes, isBlockValid stays false.
						do
						{
							var valueOld = (object)null;
							var valueNew = (object)null;
							var condition = conditionsGroup[i++];
							var conditionField = StringExtensions.DecodeEncodedName(condition.Field.InternalName);
							TraceProvider.WriteLogInfo("conditionField (" + condition.Field.InternalName +","+conditionField + ")" );
							//изменение записи
							if (condition.Field.InternalName != "7FA0DF27-AAF2-4565-9F86-D658D96756A5")
							{
								// Value before the change: user values without a '|' are resolved
								// to login-name form, an empty number becomes 0, and for dates
								// only the text before 'T' is parsed, dropping the time.
								if (item != null && item[condition.Field.InternalName] != null)
								{
									TraceProvider.WriteLogInfo("beforeItem");
									valueOld = item[condition.Field.InternalName];

									if (condition.Field.IsUserField && valueOld != null && !valueOld.ToString().Contains("|"))
										valueOld = ParseUsers(item.ParentList.ParentWeb, valueOld.ToString(), false);
									else if (condition.Field.IsNumberField)
										valueOld = double.Parse(string.IsNullOrWhiteSpace((valueOld ?? "").ToString()) ? "0" : valueOld.ToString());
									else if (condition.Field.IsDateTimeField)
										valueOld = DateTime.Parse((valueOld ?? "").ToString().Split('T').First());

									// Compares the old value with itself, so a condition can pass
									// even when the field is missing from the after-properties.
									isBlockValid = condition.MatchesValues(valueOld, valueOld, offset, web);

									TraceProvider.WriteLogInfo(string.Format("valueOld={0}", valueOld));
								}

								//после
								if (afterProperties[conditionField] != null || afterProperties[condition.Field.InternalName] != null)
								{
									TraceProvider.WriteLogInfo("afterProperties");
									valueNew = afterProperties[conditionField] ?? afterProperties[condition.Field.InternalName];

									if (condition.Field.IsUserField && valueNew != null && !valueNew.ToString().Contains("|") && item != null)
										valueNew = ParseUsers(web, valueNew.ToString(), false);
									else if (condition.Field.IsNumberField)
										valueNew = double.Parse(string.IsNullOrWhiteSpace((valueNew ?? "").ToString()) ? "0" : valueNew.ToString());
									else if (condition.Field.IsDateTimeField)
										valueNew = DateTime.Parse((valueNew ?? "").ToString().Split('T').First());

									isBlockValid = condition.MatchesValues(valueNew, valueOld, offset, web);
								}
								else if (condition.Field.InternalName == "Modified")
								{
									valueNew = DateTime.Now;
									if (condition.Operator == "IsModified")
									{
										isBlockValid = true;
									}
									else
									{
										isBlockValid = condition.MatchesValues(valueNew, valueOld, offset, web);
									}
								}
								else if (condition.Field.InternalName == "Editor")
								{
									valueNew = properties.UserLoginName;
									isBlockValid = condition.MatchesValues(valueNew, valueOld, offset, web);
								}
								else//old
								{
									TraceProvider.WriteLogInfo("old=>new");
									valueNew = valueOld;
								}
								TraceProvider.WriteLogInfo(string.Format("value={0}", valueNew));
							}
							// Compares as text, so null and an empty string count as equal.
							ignoreValid = IgnoreOtherChanges && ignoreValid && (valueOld ?? "").ToString() == (valueNew ?? "").ToString();
						}
						while (!isBlockValid && i < conditionsGroup.Count());

						// One failing group fails the whole block and the remaining groups are
						// skipped.
						isNotLastBlock &= isBlockValid;
						if (!isNotLastBlock)
						{
							isGroupValid = false;
							break;
						}
					}

					TraceProvider.WriteLogInfo(string.Format("isGroupValid={0}, ignoreValid={1}", isGroupValid, ignoreValid));
					if (isGroupValid && !ignoreValid)
						return true;
				}
				return false;
			}
			else if(item == null)
			{
				TraceProvider.WriteLogInfo("New item");
				return CamlConditions.Any(c => c.Field.InternalName == "7FA0DF27-AAF2-4565-9F86-D658D96756A5");
			}
			else
			{
				return false;
			}
		}
		
		/// <summary>
		/// Returns emails by default or login names when returnEmail is false; strings containing
		/// "membership" or "-1" are read as login-name lists, all others as id lists.
		/// </summary>
		public static string ParseUsers(SPWeb web, string usersData, bool returnEmail = true)
		{
			Guard.ThrowIfNullOrEmpty(usersData, "EventRecieverEventData");
			string parsedUsers = string.Empty;
			if(usersData.Contains("membership") || usersData.Contains("-1"))
			{
				parsedUsers = ParseUsersByMembership(web, usersData, returnEmail);
			}
			else
			{
				parsedUsers = ParseUsersById(web, usersData, returnEmail);
			}
			return parsedUsers;
		}

		internal static string ParseUsersByMembership(SPWeb web, string usersData, bool returnEmail)
		{
			Guard.ThrowIfNullOrEmpty(usersData, "EventRecieverEventData");
			string parsedUsers = string.Empty;
			// Every second token from index 1 is a login name: "-1;#userA;#-1;#userB" splits into
			// four tokens and resolves userA and userB. EnsureUser can add a missing user to the
			// web.
			string[] users = usersData.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
			for(int i = 1; i < users.Length; i = i + 2)
			{
				var spUser = web.EnsureUser(users[i]);
				parsedUsers += UserData.FormatUserValue(spUser.ID, returnEmail ? spUser.Email : spUser.LoginName) + ";#";
			}

			// Drops the ";#" after the last value; if no user resolved, the result is an empty
			// string.
			if(!string.IsNullOrEmpty(parsedUsers))
				parsedUsers = parsedUsers.Substring(0, (parsedUsers.Length - 2));
			else
				return "";

			return parsedUsers;
		}

		internal static string ParseUsersById(SPWeb web, string usersData, bool returnEmail)
		{
			Guard.ThrowIfNullOrEmpty(usersData, "EventRecieverEventData");
			string parsedUsers = string.Empty;
			// Each token is tried as a numeric site user id, and tokens that are not numbers or
			// not found are skipped by the empty catch, so "3;#Name" resolves only user 3.
			string[] users = usersData.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
			foreach(var userId in users)
			{
				try
				{
					var spUser = web.SiteUsers.GetByID(int.Parse(userId));
					parsedUsers += UserData.FormatUserValue(spUser.ID, returnEmail ? spUser.Email : spUser.LoginName) + ";#";
				}
				catch(System.Exception)
				{
				}
			}

			if(!string.IsNullOrEmpty(parsedUsers))
				parsedUsers = parsedUsers.Substring(0, (parsedUsers.Length - 2));
			else
				return "";

			return parsedUsers;
		}

		/// <summary>
		/// Leaves CamlConditions and Users null and every flag false.
		/// </summary>
		public NotificationRule()
		{
			NotificationType = Configuration.v3.NotificationRuleType.Custom;
		}

		/// <summary>
		/// Presets a rule from its type: values above zero are system rules with hidden conditions,
		/// values with remainder 1 modulo 10 hide the user list (11 does, 12 does not), and only
		/// ItemWasDeteted starts disabled.
		/// </summary>
		public NotificationRule(NotificationRuleType type)
		{
			this.NotificationType = type;
			this.IsDisabled = type == NotificationRuleType.ItemWasDeteted ? true : false;
			this.IsSystem = (int) type > 0 ? true : false;
			this.HideConditions = (int) type > 0 ? true : false;
			this.HideMessage = false;
			this.HideUsers = ((int) type % 10) == 1 ? true : false;
			this.UseAssignedUser = false;
			this.IgnoreOtherChanges = true;
			this.UsersCanUnsubscribe = false;
			this.CamlConditions = new List<CamlCondition>();
			this.Users = new List<UserData>();
		}
	}

	/// <summary>
	/// All notification rules of a board, with the AssignNotify switch.
	/// </summary>
	[KnownType(typeof(NotificationRule))]
	[DataContract]
	[Serializable]
	public class NotificationsDefinition
	{
		public NotificationsDefinition()
		{
			this.Rules = new List<NotificationRule>();
		}

		[DataMember(Name="rules")]
		public List<NotificationRule> Rules { get; set; }

		[DataMember(Name="assignNotify")]
		public bool AssignNotify { get; set; }

		/// <summary>
		/// Returns recipient strings parsed from users; when currentUserValue is a user collection,
		/// its users are removed from the list first.
		/// </summary>
		internal IEnumerable<string> GetNotifyRecipients(SPWeb web, object currentUserValue, string users)
		{
			var allusers = string.IsNullOrWhiteSpace(users) ? "" : NotificationRule.ParseUsers(web, users);
			if(currentUserValue != null && !string.IsNullOrWhiteSpace(currentUserValue.ToString()))
			{
				var user = currentUserValue as SPFieldUserValue;
				if(user != null)
				{
					UserData.ToUserString(user);
				}
				else
				{
					var users1 = currentUserValue as SPFieldUserValueCollection;
					if(users1 != null)
					{
						foreach(SPFieldUserValue fieldUser in users1)
						{
							var investigator = UserData.FormatUserValue(fieldUser.LookupId, fieldUser.User.Email);
							// Removes the formatted entry with or without its trailing separator,
							// then strips a ";#" left at the start.
							allusers = allusers.Replace(investigator + ";#", string.Empty).Replace(investigator, string.Empty);
							if(allusers.StartsWith(";#"))
							{
								allusers = allusers.Substring(2);
							}
						}
					}
				}
			}

			// Keeps tokens at odd positions, so "7;#a@x;#9;#b@x" gives a@x and b@x;
			// StringSplitOptions.None keeps empty tokens so positions stay paired, and an empty
			// string yields no recipients.
			var receiversArray = allusers.Split(new string[] { ";#" }, StringSplitOptions.None);
			var receivers = new List<string>();
			for(int i = 1; i < receiversArray.Length; i += 2)
			{
				receivers.Add(receiversArray[i]);
			}
			return receivers;
		}
	}

	/// <summary>
	/// Settings for overdue display: a field name, a colour and an on/off flag; defaults are no
	/// field, #ff0000 and off.
	/// </summary>
	[Serializable]
	[DataContract]
	public class OverdueDefinition
	{
		[DataMember(Name = "fieldName")]
		public string FieldName { get; set; }
		[DataMember(Name = "color")]
		public string Color { get; set; }
		[DataMember(Name = "isEnable")]
		public bool IsEnable { get; set; }

		public OverdueDefinition()
		{
			Color = "#ff0000";
			FieldName = string.Empty;
		}
	}

	/// <summary>
	/// Board permission settings: three user lists, created empty by the constructor, and the
	/// own-tasks mode flag, off by default.
	/// </summary>
	[Serializable]
	[DataContract]
	[KnownType(typeof(UserData))]
	public class PermissionDefinition
	{
		public PermissionDefinition()
		{
			TasksOwners = new List<UserData>();
			BoardOwners = new List<UserData>();
			BoardAccess = new List<UserData>();
			IsOwnTasksMode = false;
		}

		[DataMember(Name="isOwnTasksMode")]
		public bool IsOwnTasksMode { get; set; }
		[DataMember(Name="tasksOwners")]
		public List<UserData> TasksOwners { get; set; }
		[DataMember(Name="boardOwners")]
		public List<UserData> BoardOwners { get; set; }
		[DataMember(Name="boardAccess")]
		public List<UserData> BoardAccess { get; set; }
	}
}
