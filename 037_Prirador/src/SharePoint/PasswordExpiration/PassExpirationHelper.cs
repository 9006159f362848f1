/*
 * Keeps the settings and per-user sending state for password-expiration notices in two hidden
 * SharePoint lists, and creates each list with its fields the first time it is looked up. The
 * config list holds one item with the directory, SMTP, schedule, exclusion, template, copy and
 * date-format values. The notifications list holds one item per login, matched on Title, with the
 * last and next sending times and the outcome. SaveSettings and LoadSettings run elevated and open
 * the site themselves. The notification methods work on the SPWeb the caller passes in. Values
 * travel in dictionaries keyed by the field-name constants declared here.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.PasswordExpiration
{
	/// <summary>
	/// Class for internal functions
	/// </summary>
	internal static class PassExpirationHelper
	{
		/// <summary>
		/// Config list name
		/// </summary>
		internal const string PassExpirationConfigList = "VPassExpirationConfig";

		/// <summary>
		/// Field name for Domen Server
		/// </summary>
		internal const string DirectoryServer = "VDServer";
		/// <summary>
		/// Field name for Domen login
		/// </summary>
		internal const string DirectoryLogin = "VDLogin";
		/// <summary>
		/// Field name for Domen password
		/// </summary>
		internal const string DirectoryPass = "VDPass";

		/// <summary>
		/// Field name for SMTP type (Default, Custom)
		/// </summary>
		internal const string SmtpType = "VSMTPType";
		/// <summary>
		/// Field name for SMTP Server address
		/// </summary>
		internal const string SmtpServer = "VSMTPServer";
		/// <summary>
		/// Field name for SMTP Server port
		/// </summary>
		internal const string SmtpPort = "VSMTPPort";
		/// <summary>
		/// Field name for SMTP Server login
		/// </summary>
		internal const string SmtpLogin = "VSMTPLogin";
		/// <summary>
		/// Field name for SMTP Server password
		/// </summary>
		internal const string SmtpPass = "VSMTPPass";
		/// <summary>
		/// Field name for SMTP Server SC type
		/// </summary>
		internal const string SmtpSecureConnection = "VSMTPSCType";
		/// <summary>
		/// Field name for Sender Name
		/// </summary>
		internal const string SmtpFromName = "VSMTPFromName";
		/// <summary>
		/// Field name for Sender E-mail
		/// </summary>
		internal const string SmtpFromEmail = "VSMTPFromEmail";
						
		/// <summary>
		/// Field name for First Noticatoin Days
		/// </summary>
		internal const string FirstNotificationDays = "VFirstNoticationDays";
		/// <summary>
		/// Field name for Second Noticatoin Days
		/// </summary>
		internal const string SecondNotificationDays = "VSecondNoticationDays";
		/// <summary>
		/// Field name for Daily Noticatoin Days
		/// </summary>
		internal const string DailyNotificationDays = "VDailyNoticationDays";

		/// <summary>
		/// Field name for Preferable Sending Time
		/// </summary>
		internal const string PreferableSendingTime = "VPreferableSendingTime";
		
		/// <summary>
		/// Field name for Exclude Users/Groups
		/// </summary>
		internal const string ExcludeUsersGroups = "VExcludeUsersGroups";

		/// <summary>
		/// Field name for Email Subject
		/// </summary>
		internal const string EmailSubject = "VEmailSubject";
		/// <summary>
		/// Field name for Email Body (HTML Text)
		/// </summary>
		internal const string EmailBody = "VEmailBody";
		/// <summary>
		/// Field name for Email Body (Plain Text)
		/// </summary>
		internal const string EmailPlainBody = "VEmailPlainBody";

		/// <summary>
		/// Field name for Copy Type (To, cc, bcc)
		/// </summary>
		internal const string CopyType = "VCopyType";
		/// <summary>
		/// Field name for Copy Emails
		/// </summary>
		internal const string CopyEmails = "VCopyEmails";

		/// <summary>
		/// Field name for ECSN switch
		/// </summary>
		internal const string EcsnEnabled = "VECSN";

		/// <summary>
		/// Messages list name
		/// </summary>
		internal const string PassExpirationNotificationsList = "VPassExpirationNotifications";
		
		/// <summary>
		/// Field name for Last Sending Time
		/// </summary>
		internal const string LastSendingTime = "VLastSendingTime";
		/// <summary>
		/// Field name for Sending Result (Empty, Success, Failure)
		/// </summary>
		internal const string SendingResult = "VSendingResult";
		/// <summary>
		/// Field name for Sending Exception info
		/// </summary>
		internal const string SendingException = "VSendingException";
		/// <summary>
		/// Field name for Next Sending Time
		/// </summary>
		internal const string NextSendingTime = "VNextSendingTime";

		/// <summary>
		/// Field name for Message Date Format
		/// </summary>
		internal const string MessageDateFormat = "VMessageDateFormat";


		/// <summary>
		/// Get or create configuration list
		/// </summary>
		/// <param name="web">SPWeb</param>
		private static SPList GetConfigList(SPWeb web)
		{
			SPList sPList = null;
			if (web != null)
			{
				try
				{
					// The SPListCollection string indexer throws when no list has that title, so
					// the catch block is the path that creates the list.
					sPList = web.Lists[PassExpirationConfigList];
				}
				catch
				{
					// The constant is used as both title and description. The list is then read
					// back by title after web.Update so that fields are added to the stored list.
					web.Lists.Add(PassExpirationConfigList, PassExpirationConfigList, SPListTemplateType.GenericList);
					web.Update();
					sPList = web.Lists[PassExpirationConfigList];
					if (!sPList.Fields.ContainsField(SmtpType))
					{
						// The third argument marks the field as required. Only SmtpType and
						// FirstNotificationDays are required, so an item without them cannot be
						// saved through the list forms.
						sPList.Fields.Add(SmtpType, SPFieldType.Number, true);
					}
					if (!sPList.Fields.ContainsField(DirectoryServer))
					{
						sPList.Fields.Add(DirectoryServer, SPFieldType.Text, false);
					}
					if (!sPList.Fields.ContainsField(DirectoryLogin))
					{
						sPList.Fields.Add(DirectoryLogin, SPFieldType.Text, false);
					}
					if (!sPList.Fields.ContainsField(DirectoryPass))
					{
						sPList.Fields.Add(DirectoryPass, SPFieldType.Text, false);
					}
					if (!sPList.Fields.ContainsField(SmtpServer))
					{
						sPList.Fields.Add(SmtpServer, SPFieldType.Text, false);
					}
					if (!sPList.Fields.ContainsField(SmtpPort))
					{
						// Number fields come back from SharePoint as double, which is why
						// LoadSettings unboxes SmtpPort, SmtpType and the day counts as double
						// rather than int.
						sPList.Fields.Add(SmtpPort, SPFieldType.Number, false);
					}
					if (!sPList.Fields.ContainsField(SmtpLogin))
					{
						sPList.Fields.Add(SmtpLogin, SPFieldType.Text, false);
					}
					if (!sPList.Fields.ContainsField(SmtpPass))
					{
						sPList.Fields.Add(SmtpPass, SPFieldType.Text, false);
					}
					if (!sPList.Fields.ContainsField(SmtpSecureConnection))
					{
						sPList.Fields.Add(SmtpSecureConnection, SPFieldType.Number, false);
					}
					if (!sPList.Fields.ContainsField(SmtpFromName))
					{
						sPList.Fields.Add(SmtpFromName, SPFieldType.Text, false);
					}
					if (!sPList.Fields.ContainsField(SmtpFromEmail))
					{
						sPList.Fields.Add(SmtpFromEmail, SPFieldType.Text, false);
					}
					if (!sPList.Fields.ContainsField(FirstNotificationDays))
					{
						sPList.Fields.Add(FirstNotificationDays, SPFieldType.Number, true);
					}
					if (!sPList.Fields.ContainsField(SecondNotificationDays))
					{
						sPList.Fields.Add(SecondNotificationDays, SPFieldType.Number, false);
					}
					if (!sPList.Fields.ContainsField(DailyNotificationDays))
					{
						sPList.Fields.Add(DailyNotificationDays, SPFieldType.Number, false);
					}
					if (!sPList.Fields.ContainsField(PreferableSendingTime))
					{
						sPList.Fields.Add(PreferableSendingTime, SPFieldType.Text, false);
					}
					if (!sPList.Fields.ContainsField(ExcludeUsersGroups))
					{
						// Note fields hold multi-line text. They are used for the exclusion list
						// and both e-mail bodies, which can exceed a single text line.
						sPList.Fields.Add(ExcludeUsersGroups, SPFieldType.Note, false);
					}
					if (!sPList.Fields.ContainsField(EmailSubject))
					{
						sPList.Fields.Add(EmailSubject, SPFieldType.Text, false);
					}
					if (!sPList.Fields.ContainsField(EmailBody))
					{
						sPList.Fields.Add(EmailBody, SPFieldType.Note, false);
					}
					if (!sPList.Fields.ContainsField(EmailPlainBody))
					{
						sPList.Fields.Add(EmailPlainBody, SPFieldType.Note, false);
					}
					if (!sPList.Fields.ContainsField(CopyType))
					{
						sPList.Fields.Add(CopyType, SPFieldType.Text, false);
					}
					if (!sPList.Fields.ContainsField(CopyEmails))
					{
						sPList.Fields.Add(CopyEmails, SPFieldType.Text, false);
					}
					if (!sPList.Fields.ContainsField(EcsnEnabled))
					{
						sPList.Fields.Add(EcsnEnabled, SPFieldType.Boolean, false);
					}

					// Hiding the list keeps it out of the site's list views. The Update persists
					// that flag together with the fields added above.
					sPList.Hidden = true;
					sPList.Update();

					// The SMTP and directory fields are hidden one by one, and each needs its own
					// Update. A null check guards each lookup, so a field that is missing is
					// skipped.
					SPField sPField = sPList.Fields[SmtpServer];
					if(sPField != null)
					{
						sPField.Hidden = true;
						sPField.Update();
					}
					sPField = sPList.Fields[SmtpPort];
					if (sPField != null)
					{
						sPField.Hidden = true;
						sPField.Update();
					}
					sPField = sPList.Fields[SmtpLogin];
					if (sPField != null)
					{
						sPField.Hidden = true;
						sPField.Update();
					}
					sPField = sPList.Fields[SmtpPass];
					if (sPField != null)
					{
						sPField.Hidden = true;
						sPField.Update();
					}
					sPField = sPList.Fields[SmtpSecureConnection];
					if (sPField != null)
					{
						sPField.Hidden = true;
						sPField.Update();
					}
					sPField = sPList.Fields[SmtpFromName];
					if (sPField != null)
					{
						sPField.Hidden = true;
						sPField.Update();
					}
					sPField = sPList.Fields[SmtpFromEmail];
					if (sPField != null)
					{
						sPField.Hidden = true;
						sPField.Update();
					}

					sPField = sPList.Fields[DirectoryServer];
					if (sPField != null)
					{
						sPField.Hidden = true;
						sPField.Update();
					}
					sPField = sPList.Fields[DirectoryLogin];
					if (sPField != null)
					{
						sPField.Hidden = true;
						sPField.Update();
					}
					sPField = sPList.Fields[DirectoryPass];
					if (sPField != null)
					{
						sPField.Hidden = true;
						sPField.Update();
					}
				}
			}

			// Sits outside the creation branch, so a config list that already exists without this
			// field gains it on the next lookup. A newly created list also takes this path.
			if (!sPList.Fields.ContainsField(MessageDateFormat))
			{
				sPList.Fields.Add(MessageDateFormat, SPFieldType.Text, false);
				// The list is updated before the field is fetched, so the field lookup and its
				// Hidden change apply to the stored field.
				sPList.Update();

				SPField sPField = sPList.Fields[MessageDateFormat];
				if (sPField != null)
				{
					sPField.Hidden = true;
					sPField.Update();
				}
			}

			// The item holds the directory and SMTP passwords, so the list stops inheriting the web's
			// readers: only site collection administrators and this helper's elevated callers read it.
			// Runs for existing lists too, as above.
			if (!sPList.HasUniqueRoleAssignments)
			{
				// Passing false copies none of the web's role assignments, so the list starts with
				// no assignments of its own.
				sPList.BreakRoleInheritance(false);
			}

			return sPList;
		}

		/// <summary>
		/// Update config info in list items
		/// </summary>
		internal static void SaveSettings(string directoryServer, string directoryLogin, string directoryPass, int smtpType, string smtpServer, int smtpPort, string smtpLogin, string smtpPass, int smtpSecureConnection, string smtpFromName, string smtpFromEmail, int firstNotificationDays, int secondNotificationDays, int dailyNotificationDays, string excludeUsersGroups, string emailSubject, string emailBody, string emailPlainBody, string copyType, string copyEmails, string preferableSendingTime, bool ecsnEnabled, string messageDateFormat)
		{
			// The SPSite is opened by ID inside the delegate so that the site and web objects run
			// under the elevated identity, not the current user's.
			SPSecurity.RunWithElevatedPrivileges(delegate ()
			{
				using (SPSite site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb sPWeb = site.OpenWeb())
					{
						// GetConfigList can create lists and fields, and the item is written
						// afterwards. This flag lets those writes go through without form-digest
						// validation.
						sPWeb.AllowUnsafeUpdates = true;

						SPList sPList = PassExpirationHelper.GetConfigList(sPWeb);
						if (sPList != null)
						{
							SPListItem sPListItem = null;
							// The configuration is a single item at index 0. The first save
							// creates it, and later saves overwrite it.
							if (sPList.ItemCount > 0)
							{
								sPListItem = sPList.Items[0];
							}
							else
							{
								sPListItem = sPList.Items.Add();
							}
							if (sPListItem != null)
							{
								sPListItem[SmtpType] = smtpType;
								// Only 0 and 1 are handled. For any other smtpType the type number
								// is stored, but the existing custom SMTP values stay untouched.
								switch (smtpType)
								{
									case 0:
										// With the default type, the custom server settings are
										// cleared. The secure-connection number becomes 0, not
										// null.
										sPListItem[SmtpServer] = null;
										sPListItem[SmtpPort] = null;
										sPListItem[SmtpLogin] = null;
										sPListItem[SmtpPass] = null;
										sPListItem[SmtpSecureConnection] = 0;
										sPListItem[SmtpFromName] = null;
										sPListItem[SmtpFromEmail] = null;
										break;
									case 1:
										sPListItem[SmtpServer] = smtpServer;
										sPListItem[SmtpPort] = smtpPort;
										sPListItem[SmtpLogin] = smtpLogin;
										sPListItem[SmtpPass] = smtpPass;
										sPListItem[SmtpSecureConnection] = smtpSecureConnection;
										sPListItem[SmtpFromName] = smtpFromName;
										sPListItem[SmtpFromEmail] = smtpFromEmail;
										break;
								}

								sPListItem[DirectoryServer] = directoryServer;
								sPListItem[DirectoryLogin] = directoryLogin;
								sPListItem[DirectoryPass] = directoryPass;


								sPListItem[FirstNotificationDays] = firstNotificationDays;
								// A non-positive count is stored as -1. For example, 0 becomes -1,
								// while 5 stays 5. FirstNotificationDays is stored exactly as
								// given.
								sPListItem[SecondNotificationDays] = secondNotificationDays > 0 ? secondNotificationDays : -1;
								sPListItem[DailyNotificationDays] = dailyNotificationDays > 0 ? dailyNotificationDays : -1;
								sPListItem[PreferableSendingTime] = preferableSendingTime;


								sPListItem[ExcludeUsersGroups] = excludeUsersGroups;


								sPListItem[EmailSubject] = emailSubject;
								sPListItem[EmailBody] = emailBody;
								sPListItem[EmailPlainBody] = emailPlainBody;


								sPListItem[CopyType] = copyType;
								sPListItem[CopyEmails] = copyEmails;

								sPListItem[EcsnEnabled] = ecsnEnabled;

								sPListItem[MessageDateFormat] = messageDateFormat;

								// One Update writes every field set above in a single save.
								sPListItem.Update();
							}
						}

						sPWeb.AllowUnsafeUpdates = false;
					}
				}
			});
		}

		/// <summary>
		/// Get all config information
		/// </summary>
		/// <param name="siteId">Site id, the current site when empty</param>
		internal static Dictionary<string, Object> LoadSettings(Guid siteId)
		{
			Dictionary<string, object> dictionary = null;

			Guid currentSiteId = siteId;
			// An empty Guid falls back to the current request's site. Outside a request the lookup
			// throws, the ID stays empty, and opening SPSite with it fails inside the try below,
			// so null is returned.
			if (currentSiteId == Guid.Empty)
			{
				try
				{
					currentSiteId = SPContext.Current.Site.ID;
				}
				catch
				{
				}
			}
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				try
				{
					using (SPSite sPSite = new SPSite(currentSiteId))
					{
						using (SPWeb sPWeb = sPSite.OpenWeb())
						{
							// Set because GetConfigList may create the list, add the date-format
							// field or break inheritance, even though this method only reads.
							sPWeb.AllowUnsafeUpdates = true;

							SPList sPList = PassExpirationHelper.GetConfigList(sPWeb);
							// With no config item saved yet, the dictionary stays null. Callers
							// must treat null as "not configured".
							if (sPList != null && sPList.ItemCount > 0)
							{
								// The dictionary is created before the reads. If a cast throws
								// partway through, the catch keeps the entries read up to that
								// point.
								dictionary = new Dictionary<string, object>();

								SPListItem sPListItem = sPList.Items[0];
								dictionary.Add(SmtpType, (double)sPListItem[SmtpType]);
								// The SMTP keys exist only when the stored type is 1. Callers must
								// check ContainsKey before reading them under the default type.
								if ((Double)sPListItem[SmtpType] == 1.0)
								{
									dictionary.Add(SmtpServer, (string)sPListItem[SmtpServer]);
									dictionary.Add(SmtpPort, (double)sPListItem[SmtpPort]);
									dictionary.Add(SmtpLogin, (string)sPListItem[SmtpLogin]);
									dictionary.Add(SmtpPass, (string)sPListItem[SmtpPass]);
									dictionary.Add(SmtpSecureConnection, (double)sPListItem[SmtpSecureConnection]);
									dictionary.Add(SmtpFromName, (string)sPListItem[SmtpFromName]);
									dictionary.Add(SmtpFromEmail, (string)sPListItem[SmtpFromEmail]);
								}

								dictionary.Add(DirectoryServer, (string)sPListItem[DirectoryServer]);
								dictionary.Add(DirectoryLogin, (string)sPListItem[DirectoryLogin]);
								dictionary.Add(DirectoryPass, (string)sPListItem[DirectoryPass]);

								// The second and daily counts may hold -1, the value SaveSettings
								// stores when no positive count was given.
								dictionary.Add(FirstNotificationDays, (double)sPListItem[FirstNotificationDays]);
								dictionary.Add(SecondNotificationDays, (double)sPListItem[SecondNotificationDays]);
								dictionary.Add(DailyNotificationDays, (double)sPListItem[DailyNotificationDays]);
								dictionary.Add(PreferableSendingTime, (string)sPListItem[PreferableSendingTime]);

								dictionary.Add(ExcludeUsersGroups, (string)sPListItem[ExcludeUsersGroups]);

								dictionary.Add(EmailSubject, (string)sPListItem[EmailSubject]);
								dictionary.Add(EmailBody, (string)sPListItem[EmailBody]);
								dictionary.Add(EmailPlainBody, (string)sPListItem[EmailPlainBody]);

								dictionary.Add(CopyType, (string)sPListItem[CopyType]);
								dictionary.Add(CopyEmails, (string)sPListItem[CopyEmails]);

								dictionary.Add(EcsnEnabled, (bool)sPListItem[EcsnEnabled]);

								dictionary.Add(MessageDateFormat, (string)sPListItem[MessageDateFormat]);
							}

							sPWeb.AllowUnsafeUpdates = false;
						}
					}
				}
				catch
				{

				}
			});

			// Returns null when the site cannot be opened, when an exception occurs before the
			// first entry, or when the config list has no item.
			return dictionary;
		}


		/// <summary>
		/// Get or create notification list
		/// </summary>
		/// <param name="web">SPWeb</param>
		private static SPList GetNotificationsList(SPWeb web)
		{
			SPList sPList = null;
			if (web != null)
			{
				try
				{
					// The inner try handles a missing list by creating it. The outer try exists so
					// that the finally always runs.
					try
					{
						sPList = web.Lists[PassExpirationNotificationsList];
					}
					catch
					{
						// The flag is raised only on the creation branch, where the web and list
						// are written.
						web.AllowUnsafeUpdates = true;
						web.Lists.Add(PassExpirationNotificationsList, PassExpirationNotificationsList, SPListTemplateType.GenericList);
						web.Update();
						sPList = web.Lists[PassExpirationNotificationsList];
						if (!sPList.Fields.ContainsField(LastSendingTime))
						{
							sPList.Fields.Add(LastSendingTime, SPFieldType.DateTime, false);
						}
						if (!sPList.Fields.ContainsField(SendingResult))
						{
							sPList.Fields.Add(SendingResult, SPFieldType.Text, false);
						}
						if (!sPList.Fields.ContainsField(SendingException))
						{
							sPList.Fields.Add(SendingException, SPFieldType.Note, false);
						}
						if (!sPList.Fields.ContainsField(NextSendingTime))
						{
							sPList.Fields.Add(NextSendingTime, SPFieldType.DateTime, false);
						}
						sPList.Hidden = true;
						sPList.Update();
					}
				}
				finally
				{
					// The flag is set to false whatever it was before the call. Callers that need
					// it must set it after calling this method, not before.
					web.AllowUnsafeUpdates = false;
				}
			}

			return sPList;
		}

		/// <summary>
		/// Get info about last sent email for User
		/// </summary>
		/// <param name="web">SPWeb</param>
		/// <param name="login">User login</param>
		internal static Dictionary<string, Object> GetNotificationRecord(SPWeb web, string login)
		{
			Dictionary<string, object> dictionary = null;
			SPList sPList = GetNotificationsList(web);
			if (sPList != null && !string.IsNullOrEmpty(login))
			{
				// CAML equality on Title. HtmlEncode escapes markup characters in the login so
				// they cannot break the query XML.
				string query = "<Where><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">" + SPEncode.HtmlEncode(login) + "</Value></Eq></Where>";
				SPQuery sPQuery = new SPQuery();
				sPQuery.Query = query;
				SPListItemCollection items = sPList.GetItems(sPQuery);
				if (items != null && items.Count > 0)
				{
					dictionary = new Dictionary<string, object>();
					// Only the first matching item is read. If two items share a login, the others
					// are ignored.
					SPListItem sPListItem = items[0];
					// A field that is empty is left out of the dictionary rather than stored as
					// null. Callers must check ContainsKey.
					if (sPListItem[LastSendingTime] != null)
					{
						dictionary.Add(LastSendingTime, (DateTime)sPListItem[LastSendingTime]);
					}
					if (sPListItem[SendingResult] != null)
					{
						dictionary.Add(SendingResult, sPListItem[SendingResult].ToString());
					}
					if (sPListItem[SendingException] != null)
					{
						dictionary.Add(SendingException, sPListItem[SendingException].ToString());
					}
					if (sPListItem[NextSendingTime] != null)
					{
						dictionary.Add(NextSendingTime, (DateTime)sPListItem[NextSendingTime]);
					}

					// Title is always present, so a returned dictionary has at least one entry.
					dictionary.Add("Title", sPListItem[SPBuiltInFieldId.Title].ToString());
				}
			}
			return dictionary;
		}

		/// <summary>
		/// Add or update notification item
		/// </summary>
		/// <param name="web">SPWeb</param>
		/// <param name="login">User login</param>
		/// <param name="values">Items to set</param>
		internal static void SaveNotificationRecord(SPWeb web, string login, Dictionary<string, object> values)
		{
			SPList sPList = GetNotificationsList(web);
			if (sPList != null && !string.IsNullOrEmpty(login) && values != null)
			{
				// Set after GetNotificationsList, because that method resets the flag to false on
				// return.
				web.AllowUnsafeUpdates = true;
				string query = "<Where><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">" + SPEncode.HtmlEncode(login) + "</Value></Eq></Where>";
				SPQuery sPQuery = new SPQuery();
				sPQuery.Query = query;
				SPListItemCollection items = sPList.GetItems(sPQuery);
				SPListItem sPListItem = null;
				if (items != null && items.Count > 0)
				{
					sPListItem = items[0];
				}
				else
				{
					// With no match, a new item is created and titled with the login. That title
					// is how later lookups find it.
					sPListItem = sPList.Items.Add();
					sPListItem[SPBuiltInFieldId.Title] = login;
				}
				// Each of the four fields is overwritten. A key missing from values clears the
				// field, so callers must pass every value they want kept. Values must already be a
				// DateTime or a string, or the casts throw.
				if (values.ContainsKey(LastSendingTime))
				{
					sPListItem[LastSendingTime] = (DateTime)values[LastSendingTime];
				}
				else
				{
					sPListItem[LastSendingTime] = null;
				}
				if (values.ContainsKey(SendingResult))
				{
					sPListItem[SendingResult] = (String)values[SendingResult];
				}
				else
				{
					sPListItem[SendingResult] = null;
				}
				if (values.ContainsKey(SendingException))
				{
					sPListItem[SendingException] = (String)values[SendingException];
				}
				else
				{
					sPListItem[SendingException] = null;
				}
				if (values.ContainsKey(NextSendingTime))
				{
					sPListItem[NextSendingTime] = (DateTime)values[NextSendingTime];
				}
				else
				{
					sPListItem[NextSendingTime] = null;
				}
				// A single Update saves the new or changed item with all four fields.
				sPListItem.Update();
				web.AllowUnsafeUpdates = false;
			}
		}

		/// <summary>
		/// Remove notification item
		/// </summary>
		/// <param name="web">SPWeb</param>
		/// <param name="login">User login</param>
		internal static void DeleteNotificationRecord(SPWeb web, string login)
		{
			SPList sPList = GetNotificationsList(web);
			if (sPList != null && !string.IsNullOrEmpty(login))
			{
				// Set after the list lookup for the same reason as in SaveNotificationRecord.
				web.AllowUnsafeUpdates = true;
				string query = "<Where><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">" + SPEncode.HtmlEncode(login) + "</Value></Eq></Where>";
				SPQuery sPQuery = new SPQuery();
				sPQuery.Query = query;
				SPListItemCollection items = sPList.GetItems(sPQuery);
				SPListItem sPListItem = null;
				if (items != null && items.Count > 0)
				{
					sPListItem = items[0];
				}
				if (sPListItem != null)
				{
					// Only the first matching item is deleted. An empty login or no match leaves
					// the list unchanged.
					sPListItem.Delete();
					sPList.Update();
				}
				web.AllowUnsafeUpdates = false;
			}
		}

		/// <summary>
		/// Clear next sending time in all notification items
		/// </summary>
		/// <param name="web">SPWeb</param>
		internal static void ClearNextSendingTimes(SPWeb web)
		{
			SPList sPList = GetNotificationsList(web);
			// Raised after GetNotificationsList, which lowers the flag on return.
			web.AllowUnsafeUpdates = true;
			if (sPList != null)
			{
				// The query uses the field's internal name, which matches the NextSendingTime
				// constant. Only items with a scheduled time are fetched.
				string query = "<Where><IsNotNull><FieldRef Name=\"VNextSendingTime\" /></IsNotNull></Where>";
				SPQuery sPQuery = new SPQuery();
				sPQuery.Query = query;
				SPListItemCollection items = sPList.GetItems(sPQuery);
				if (items != null && items.Count > 0)
				{
					// Each item is cleared and saved separately. The other fields, including
					// LastSendingTime and the result, are left as they are.
					foreach (SPListItem sPListItem in items)
					{
						sPListItem[NextSendingTime] = null;
						sPListItem.Update();
					}
				}
			}
			web.AllowUnsafeUpdates = false;
		}

	}
}
