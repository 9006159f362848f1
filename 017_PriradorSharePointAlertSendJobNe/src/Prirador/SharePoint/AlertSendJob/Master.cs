/*
 * Builds alert messages from SharePoint list data and sends them over the channel named in a
 * communication settings item. Change alerts start in the internal GetSendPackage, which fills
 * subject and body templates from a stored record's old and new row XML; reminders start in
 * SendMessages(config, now), which selects due items from the source list and builds one package
 * per item with the private GetSendPackage. Both paths resolve {placeholders} through
 * RegExpReplace and GetValueFromXML, then hand SendPackage lists to SendMessages(config,
 * packages). That method branches on ProviderType to SMTP, SMS, Clickatell, OMS or XMPP and
 * tallies successes, errors and confirmed item IDs in an AlertProcessingInfo. The reminder path
 * then writes ReminderLogList records and run status back onto the configuration item, and those
 * records stop the same reminder being sent again on later runs.
 */
namespace Prirador.SharePoint.AlertSendJob
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Mail;
    using System.Net.Sockets;
    using System.Text.RegularExpressions;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using System.DirectoryServices;
    using System.Linq;
    using System.Xml;
    using System.Globalization;

    using Microsoft.Win32;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;

    using Prirador.SharePoint.AlertsReceivers;

    // Master functions implementations
	internal partial class Master
	{
        /// <summary>
        /// Runs once, before Master is first used, and adds OnCertificateValidation to the
        /// process-wide ServicePointManager callback. From then on it affects every connection in
        /// this process that is validated through ServicePointManager, not only this class's own.
        /// Because += adds to a multicast delegate, any other handler registered in the process is
        /// also invoked, and the return value of the last handler decides.
        /// </summary>
        static Master()
        {
            // check ssl certificates
            ServicePointManager.ServerCertificateValidationCallback += OnCertificateValidation;
        }

        // Handles certificate validation errors
        private static bool OnCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Only a certificate with no policy errors at all is accepted. A name mismatch, a
            // chain error or a missing certificate is written to the trace and rejected, so that
            // connection fails.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;

            Trace.WriteLine("Warning, certificate validation failed: " + sslPolicyErrors);
            return false;
        }

        /// <summary>
        /// Builds the package for a change alert (Added, Modified, Deleting) from spData, a stored
        /// record whose "Old Values" and "New Values" columns hold row XML with ows_ attributes.
        /// Returns null when the record is explicitly unconfirmed, so callers must allow for null
        /// entries; SendSmtpMessage skips them. The package's id list holds itemID, while
        /// attachments are read from the source-list item whose ID is userID.
        /// </summary>
        internal static SendPackage GetSendPackage(SPListItem spNotificationConfig, SPListItem spData, int itemID, SPList SourceList, PriradorAlertType priradorAlertType, int userID)
        {
            // ToString on an empty column throws NullReferenceException, so both value columns
            // must be filled before this method is called.
            string oldValues = spData["Old Values"].ToString();
            string newValues = spData["New Values"].ToString();

            // Message confirmation
            try
            {
                // A package is withheld only when the Confirmed column exists and holds false.
                // When the column is missing the alert goes ahead. When the column is blank, the
                // cast of null to bool throws, the exception is swallowed, and the alert also goes
                // ahead.
                if (spData.Fields.ContainsField("Confirmed") && (bool)spData["Confirmed"] == false)
                {
                    return null;
                }
            }
            catch (Exception)
            {
            }

            // The subject is built first because the message template can embed it through the
            // {subject} placeholder.
            string subject = GetSubject(priradorAlertType, spNotificationConfig, oldValues, newValues, SourceList);
            string message = GetMessage(priradorAlertType, spNotificationConfig, oldValues, newValues, SourceList, subject);
            // When this list is non-empty, SendMessages and SendSmtpMessage send to it instead of
            // the configured recipients of the notification.
            var extRecipients = GetExtRecipients(spNotificationConfig, newValues, SourceList);

            // The id list is what SendMessages copies into SuccessItems when a send is counted as
            // confirmed, so it must name the item this alert is about.
            SendPackage returnValue = new SendPackage(subject, message, new List<int>() { itemID }, extRecipients);

            // Add attaches
            if (spNotificationConfig["IncludeAttachments"] != null && (bool)spNotificationConfig["IncludeAttachments"] == true)
            {
                // Attachments come from the source-list item with ID userID. The package ids list,
                // by contrast, uses itemID.
                SPListItem spItem = SourceList.GetItemById(userID);
                // ContainsField is checked first so that Attachments is never read on a list that
                // has no such field.
                if (spItem.Fields.ContainsField("Attachments") && spItem.Attachments != null && spItem.Attachments.Count > 0)
                {
                    foreach (string attach in spItem.Attachments)
                    {
                        // UrlPrefix plus the file name gives the attachment's URL. The SPFile is
                        // only opened later: SendSmtpMessage reads it through OpenBinaryStream,
                        // and the daily reminder summary turns it into a link.
                        SPFile file = spItem.Web.GetFile(spItem.Attachments.UrlPrefix + attach);

                        // attaches stays null when there are no files, and every consumer checks
                        // for null before using it.
                        if (returnValue.attaches == null)
                            returnValue.attaches = new List<SPFile>();

                        returnValue.attaches.Add(file);
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Builds one reminder package for a list item. There are no old values, so an empty string
        /// is passed, and the item's own Xml acts as the new-values row, so placeholders show the
        /// item's current data. A {Field/Old} placeholder then fails to load the empty XML and
        /// becomes empty text when Field exists, or stays literal when it does not.
        /// </summary>
        private static SendPackage GetSendPackage(SPListItem spNotificationConfig, SPListItem spItem)
        {
            string subject = GetSubject(PriradorAlertType.Reminding, spNotificationConfig, string.Empty, spItem.Xml, spItem.ParentList);
            string messageText = GetMessage(PriradorAlertType.Reminding, spNotificationConfig, string.Empty, spItem.Xml, spItem.ParentList, subject);
            var extRecipients = GetExtRecipients(spNotificationConfig, spItem.Xml, spItem.ParentList);

            SendPackage returnValue = new SendPackage(subject, messageText, new List<int>() { spItem.ID }, extRecipients);

            // Unlike the change-alert overload, attachments here come from the reminded item
            // itself, and its Attachments field is checked before the null and count test.
            if (spNotificationConfig["IncludeAttachments"] != null && (bool)spNotificationConfig["IncludeAttachments"] == true && spItem.Fields.ContainsField("Attachments"))
            {
                if (spItem.Attachments != null && spItem.Attachments.Count > 0)
                {
                    foreach (string attach in spItem.Attachments)
                    {
                        SPFile file = spItem.Web.GetFile(spItem.Attachments.UrlPrefix + attach);

                        if (returnValue.attaches == null)
                            returnValue.attaches = new List<SPFile>();

                        returnValue.attaches.Add(file);
                    }
                }
            }

            return returnValue;
        }

        // Returns generated subject
		private static string GetSubject(PriradorAlertType priradorAlertType, SPListItem spConfigItem, string OldValues, string NewValues, SPList sourceList)
		{
			// The template column is chosen by alert type, and a type not listed leaves the
			// subject empty. Each ToString throws when its column is blank, and the caller's
			// exception handling then decides what happens.
			string value = string.Empty;

			if (priradorAlertType == PriradorAlertType.Added)
				value = spConfigItem["Subject Create"].ToString();
			if (priradorAlertType == PriradorAlertType.Deleting)
				value = spConfigItem["Subject Delete"].ToString();
			if (priradorAlertType == PriradorAlertType.Modified)
				value = spConfigItem["Subject Modify"].ToString();
			if (priradorAlertType == PriradorAlertType.Reminding)
				value = spConfigItem["Subject Alert"].ToString();

            // When the column is blank the type defaults to SMTP. Enum.Parse throws
            // ArgumentException on a name that is not a CommunicationType member, which aborts
            // building the subject.
            CommunicationType commType = CommunicationType.SMTP;
            if (spConfigItem["CommunicationType"] != null)
            {
                commType = (CommunicationType)Enum.Parse(typeof(CommunicationType), spConfigItem["CommunicationType"].ToString());
            }

            // Each {name} run, where name is one or more characters other than '}', is replaced by
            // RegExpReplace. Example: "Task {Title} changed" with Title "Fix" becomes "Task Fix
            // changed". An empty subject is passed in, so a {subject} placeholder inside the
            // subject itself becomes empty text.
            value = Regex.Replace(value, @"{(?<item>[^}]+)}", delegate(Match match)
            {
                var hostValue = (spConfigItem["External Host Path"] != null) ? spConfigItem["External Host Path"].ToString() : string.Empty;
                return RegExpReplace(match, OldValues, NewValues, sourceList, hostValue, string.Empty, commType);
            });

			return value;
		}

        /// <summary>
        /// Returns generated message
        /// </summary>
		private static string GetMessage(PriradorAlertType priradorAlertType, SPListItem spConfigItem, string OldValues, string NewValues, SPList sourceList, string subject)
		{
			// Picks the body template the same way GetSubject picks the subject, from the Message
			// Create, Delete, Modify or Alert column.
			string value = string.Empty;

            if (priradorAlertType == PriradorAlertType.Added)
                value = spConfigItem["Message Create"].ToString();
            if (priradorAlertType == PriradorAlertType.Deleting)
                value = spConfigItem["Message Delete"].ToString();
            if (priradorAlertType == PriradorAlertType.Modified)
                value = spConfigItem["Message Modify"].ToString();
            if (priradorAlertType == PriradorAlertType.Reminding)
                value = spConfigItem["Message Alert"].ToString();

            // The parsed type decides both how line breaks are converted and the form of link
            // placeholders (HTML anchors only for SMTP).
            CommunicationType commType = CommunicationType.SMTP;
            if (spConfigItem["CommunicationType"] != null)
            {
                commType = (CommunicationType)Enum.Parse(typeof(CommunicationType), spConfigItem["CommunicationType"].ToString());
            }

            // SMTP bodies are sent with IsBodyHtml set, so CRLF becomes <br />. XMPP keeps CRLF as
            // it is. Every other channel flattens CRLF to a space because it sends one-line text.
            // Only "\r\n" pairs are replaced, and the replacement runs before placeholders are
            // expanded, so line breaks inside inserted field values are left untouched.
            if (commType == CommunicationType.SMTP)
                value = value.Replace("\r\n", "<br />");
            else if (commType != CommunicationType.XMPP)
                value = value.Replace("\r\n", " ");

            // The generated subject is passed in here, so {subject} in the body expands to the
            // same text as the message subject.
            value = Regex.Replace(value, @"{(?<item>[^}]+)}", delegate(Match match)
            {
                var hostValue = (spConfigItem["External Host Path"] != null) ? spConfigItem["External Host Path"].ToString() : string.Empty;
                return RegExpReplace(match, OldValues, NewValues, sourceList, hostValue, subject, commType);
            });

			return value;
		}
		
		/// <summary>
        /// Replace all {item} in message to values from list and from old and new values 
		/// </summary>
		/// <param name="match"></param>
		/// <param name="oldValues"></param>
		/// <param name="newValues"></param>
		/// <returns></returns>
		private static string RegExpReplace(Match match, string oldValues, string newValues,
            SPList sourcList, string hostPath, string subject, CommunicationType commType)
		{
            // Works out the base URL that server-relative form URLs are appended to. Without a
            // host path, the site collection's server-relative path is cut off the end of its
            // absolute URL. Example: a site URL ending in /sites/hr with ServerRelativeUrl
            // /sites/hr is cut just before that suffix, leaving scheme and host. A configured
            // External Host Path replaces the URL entirely.
            string siteUrl = sourcList.ParentWeb.Site.Url;

			if (!string.IsNullOrEmpty(hostPath))
			    siteUrl = hostPath;
            else
            {
                if (sourcList.ParentWeb.Site.ServerRelativeUrl != "/")
                {
                    int index = siteUrl.LastIndexOf(sourcList.ParentWeb.Site.ServerRelativeUrl);
                    siteUrl = siteUrl.Substring(0, index);
                }
            }

			// The trailing slash is trimmed because the form and web URLs appended later start
			// with "/"; without it they would be joined with "//".
			if (siteUrl.EndsWith("/"))
				siteUrl = siteUrl.Substring(0, siteUrl.Length - 1);


            // Replace all {item} in message to values from list and from old and new values
            // with support item/Old-notation and html formating, Replace message to subject
            if (match.Value.ToLower() == "{subject}")
				return subject;
			// The item group is checked before the placeholder name is read. If it did not match,
			// the placeholder text is returned unchanged at the end of the method.
			if (match.Groups["item"].Success)
			{
				// The name is either a field internal name, optionally ending in "/Old", or one of
				// the special keywords below. Keywords are compared case-insensitively.
				string itemName = match.Groups["item"].Value;

				//Fetching Previous Values of Field
				if (itemName.ToLower().EndsWith("/old"))
				{
					// The "/Old" suffix is cut off and the value is read from the old-values row.
					// Example: "Status/Old" reads ows_Status from oldValues. If that fails, a
					// field that exists gives empty text, and an unknown name keeps the
					// placeholder literal so that the mistake shows in the message.
					itemName = itemName.Substring(0, itemName.ToLower().LastIndexOf("/old"));
                    try
                    {
                        return GetValueFromXML(oldValues, sourcList, itemName);
                    }
                    catch 
                    {
                        if (sourcList.Fields.ContainsField(itemName))
                            return string.Empty;
                        else
                            return match.Value;                           
                    }
				}

				// One try block covers every keyword and the general field lookup, so any failure
				// ends in the same fallback: empty text for a field that exists, otherwise the
				// literal placeholder.
				try
				{
					//Add additional special system field in list of field item news for alert like ItemLink, ItemUrl, ItemID
					if (itemName.ToLower() == "itemlink")
					{
                        // SMTP bodies get an HTML anchor. All other channels get the bare URL,
                        // because their text is not rendered as HTML.
                        if (commType == CommunicationType.SMTP)
                        {
                            string title = string.Empty;
                            // In document libraries the link text is the file name (LinkFilename);
                            // in other lists it is Title.
                            if (sourcList.BaseType == SPBaseType.DocumentLibrary)
                                title = GetValueFromXML(newValues, sourcList, "LinkFilename");
                            else
                                title = GetValueFromXML(newValues, sourcList, "Title");

                            return string.Format("<a href='{0}{1}?ID={2}'>{3}</a>", siteUrl, sourcList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, GetItemId(newValues), title);
                        }
                        else
                        {
                            return string.Format("{0}{1}?ID={2}", siteUrl, sourcList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, GetItemId(newValues));                               
                        }
					}
					// Produces the same URL as itemlink, but the anchor text is the URL itself
					// rather than the item title.
					if (itemName.ToLower() == "itemurl")
					{
                        if (commType == CommunicationType.SMTP)
                        {
                            return string.Format("<a href='{0}{1}?ID={2}'>{0}{1}?ID={2}</a>", siteUrl,
                                sourcList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, GetItemId(newValues));
                        }
                        else
                        {
                            return string.Format("{0}{1}?ID={2}", siteUrl,
                                sourcList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, GetItemId(newValues));
                            
                        }
					}
					// Produces the web URL with its site-collection URL prefix replaced by the
					// computed base URL, which lets a configured External Host Path take the place
					// of the internal host.
					if (itemName.ToLower() == "sitelink")
					{
                        if (commType == CommunicationType.SMTP)
                        {
                            return string.Format("<a href='{0}'>{0}</a>", sourcList.ParentWeb.Url.Replace(sourcList.ParentWeb.Site.Url, siteUrl));
                        }
                        else
                        {
                            return sourcList.ParentWeb.Url.Replace(sourcList.ParentWeb.Site.Url, siteUrl);
                        }
					}
					// Works like itemlink, except the ID is first passed through ResolveItemId, so
					// for calendar lists the link can point at an occurrence (its RecurrenceID)
					// rather than the series.
					if (itemName.ToLower() == "eventlink")
					{
						var itemID = GetItemId(newValues);

					    itemID = ResolveItemId(sourcList, itemID);

                        if (commType == CommunicationType.SMTP)
                        {
                            string title = string.Empty;
                            if (sourcList.BaseType == SPBaseType.DocumentLibrary)
                                title = GetValueFromXML(newValues, sourcList, "LinkFilename");
                            else
                                title = GetValueFromXML(newValues, sourcList, "Title");

                            return string.Format("<a href='{0}{1}?ID={2}'>{3}</a>", siteUrl,
                                                 sourcList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl,
                                                 itemID, title);
                        }
                        else
                        {
                            return string.Format("{0}{1}?ID={2}", siteUrl,
                                                 sourcList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl,
                                                 itemID);
                        }
					}
					// Same URL as eventlink, with the URL used as the link text for SMTP.
					if (itemName.ToLower() == "eventurl")
					{
						var itemID = GetItemId(newValues);
					    itemID = ResolveItemId(sourcList, itemID);

                        if (commType == CommunicationType.SMTP)
                        {
                            return string.Format("<a href='{0}{1}?ID={2}'>{0}{1}?ID={2}</a>", siteUrl,
                                                 sourcList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl,
                                                 itemID);
                        }
                        else
                        {
                            return string.Format("{0}{1}?ID={2}", siteUrl,
                                                 sourcList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl,
                                                 itemID);
                        }
					}

                    // Links to the folder that contains the item, with that folder's name as the
                    // link text. Only a purely numeric ID is looked up. When the ID is a composite
                    // or the lookup throws, control falls through to GetValueFromXML with
                    // "discussionthread", which ends in the common fallback unless the list has a
                    // field of that internal name.
                    if (itemName.ToLower() == "discussionthread")
                    {
                        try
                        {
                            const string template = "<a href='{0}'>{1}</a>";

                            var itemID = GetItemId(newValues);

                            SPListItem sourceItem = null;
                            int itemIdStored = -1;
                            if (Int32.TryParse(itemID, out itemIdStored))
                            {
                                sourceItem = sourcList.GetItemById(itemIdStored);

                                var parentWeb = sourcList.ParentWeb;
                                var url = parentWeb.Url + parentWeb.GetFolder(sourceItem.Url).ParentFolder.ServerRelativeUrl;
                                var result = string.Format(template, url, parentWeb.GetFolder(sourceItem.Url).ParentFolder.Name);

                                return result;

                            }

                        }
                        catch (Exception ex)
                        {
                            // The exception is only traced here, so a failed thread lookup never
                            // stops the message from being built.
                            PriradorTraceProvider.WriteTrace("VAlert: " + ex.ToString());
                        }
                    }

					//Adding processing item/year notation
					return GetValueFromXML(newValues, sourcList, itemName);
				}
				catch
				{
                    // A field that exists but whose value could not be read or formatted yields
                    // empty text. An unknown name keeps "{name}" in the output.
                    if (sourcList.Fields.ContainsField(itemName))
                        return string.Empty;
                    else
                        return match.Value;  						
				}
			}

			// Returns the placeholder text unchanged when the item group did not match.
			return match.Value;
		}

        /// <summary>
        /// Maps a calendar item ID to an occurrence ID. It queries expanded recurrences overlapping
        /// the month around now, filtered to the ID, and walks the occurrences: each one with a
        /// RecurrenceID replaces the result, and the walk stops at the first occurrence starting
        /// today or later. The result is therefore the next upcoming occurrence, or the last one
        /// seen when all lie in the past. With no matches, or on any exception, the original ID is
        /// returned.
        /// </summary>
        private static string ResolveItemId(SPList sourceList, string itemID)
        {
            string itemPath = itemID;
            try
            {
                var query = new SPQuery();
                query.ExpandRecurrence = true;
                // The ID is escaped with SecurityElement.Escape so that characters such as & or <
                // cannot break the CAML XML.
                query.Query = @"<Where><And><Eq><FieldRef Name='ID' /><Value Type='Counter'>" + System.Security.SecurityElement.Escape(itemID) + "</Value></Eq>"
                                     +
                                     "<DateRangesOverlap><FieldRef Name='EventDate' /><FieldRef Name='EndDate' /><FieldRef Name='RecurrenceID' /><Value Type='DateTime'><Month /></Value></DateRangesOverlap></And></Where>";
                // CalendarDate anchors the <Month /> range of DateRangesOverlap to the current
                // month.
                query.CalendarDate = DateTime.Now;


                var items = sourceList.GetItems(query);
                foreach (SPListItem item in items)
                {
                    if (!String.IsNullOrEmpty(item.RecurrenceID))
                    {
                        itemPath = item.RecurrenceID;
                    }
                    // A blank StartDate makes this cast throw. The catch below then returns
                    // whatever itemPath held at that point.
                    var time = (DateTime)item[SPBuiltInFieldId.StartDate];
                    if (time >= DateTime.Today)
                        break;
                }
            }
            catch (Exception ex) { PriradorTraceProvider.WriteException(ex); }
            return itemPath;
        }

        /// <summary>
        /// 1;#2010-01-15T12:13:00Z
        /// or
        /// 1.2.2012-12-01T12:00:00Z - period recurrence
        /// or
        /// 1.1.1234 - count recurrence
        /// </summary>
        /// <param name="xmlValue"></param>
        /// <returns></returns>
        private static string GetItemId(string xmlValue)
        {
            // Reads ows_ID from the row XML. A row without an ows_fRecurrence attribute is treated
            // as non-recurring and its raw ID is returned unchanged.
            var doc = new XmlDocument();
            doc.LoadXml(xmlValue);
            var root = doc.DocumentElement;
            var value = root.Attributes["ows_ID"].Value;

            if (root.Attributes["ows_fRecurrence"] == null)
            {
                return value;
            }

            // ";#" separators become dots so that the value can be tested against the dotted
            // patterns below.
            value = value.Replace(";#", ".");
            bool isBasicItem = IsBasicItemID(value);
            bool isPeriodRecurrence = false;
            bool isCountRecurrence = false;

            if (!isBasicItem)
            {
                isPeriodRecurrence = IsPeriodRecurrenceItemID(value);
                isCountRecurrence = IsCountRecurrenceItemID(value);
            }

            // A non-empty value that matches none of the three forms is rebuilt from the event
            // attributes, but only when fRecurrence is "1", EventType > 1 and MasterSeriesItemID >
            // 0. Example: value "12", EventType 4, master 5 gives "12.1.5"; EventType 3 gives
            // "12.2.5". A missing attribute or a parse failure is swallowed and leaves the value
            // as it was.
            if (!isBasicItem && !isPeriodRecurrence && !isCountRecurrence && !String.IsNullOrEmpty(value))
            {
            	try
            	{
            		var eventType = Int32.Parse(root.Attributes["ows_EventType"].Value);
            		var masterId = Int32.Parse(root.Attributes["ows_MasterSeriesItemID"].Value);
                    var fRec = root.Attributes["ows_fRecurrence"].Value;

            		if (fRec == "1" && eventType > 1 && masterId > 0)
            		{
            			// InvariantCulture keeps the integers free of culture-specific digit
            			// grouping inside the composite ID.
            			var numTemplate = eventType == 3 ? "{0}.2.{1}" : "{0}.1.{1}";
            			value = String.Format(CultureInfo.InvariantCulture, numTemplate, value, masterId);
            		}
            	}
            	catch {}
            }

            return value;
        }

        /// <summary>
        /// True for a composite such as "12.1.5": digits, any one character, "1", any one
        /// character, digits. A value made only of digits is excluded first.
        /// </summary>
        internal static bool IsCountRecurrenceItemID(string value)
        {
            if (IsMalformedItemID(value)) 
                return false;
            var isCountRecurrence = IsItemIDPatternMatch(@"^\d+.1.\d+$", value);
            return isCountRecurrence;
        }

        /// <summary>
        /// Same as the count form, but with "2" in the middle, as in "12.2.5".
        /// </summary>
        internal static bool IsPeriodRecurrenceItemID(string value)
        {
            if (IsMalformedItemID(value)) 
                return false;
            var isPeriodRecurrence = IsItemIDPatternMatch(@"^\d+.2.\d+$", value);
            return isPeriodRecurrence;
        }

        /// <summary>
        /// Returns true only when the value is non-empty and every character passes Char.IsNumber,
        /// so "12" gives true while "", null and "12.1.5" give false. The three pattern checks
        /// return false whenever this is true, so a plain numeric ID counts as none of the
        /// composite forms.
        /// </summary>
        internal static bool IsMalformedItemID(string value)
        {
            if (String.IsNullOrEmpty(value))
                return false;
            for (var i = 0; i < value.Length; i++)
            {
                if (!Char.IsNumber(value[i])) 
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Matches digits, any one character, "0", any one character, then a UTC timestamp in the
        /// yyyy-MM-ddTHH:mm:ssZ shape. A value made only of digits is excluded first.
        /// </summary>
        internal static bool IsBasicItemID(string value)
        {
            if (IsMalformedItemID(value)) 
                return false;
            var isBasicItem = IsItemIDPatternMatch(@"^\d+.0.\d\d\d\d-\d\d-\d\dT\d\d:\d\d:\d\dZ$", value);
            return isBasicItem;
        }

        /// <summary>
        /// Builds a new Regex on each call. A null or empty value returns false without being
        /// matched.
        /// </summary>
        public static bool IsItemIDPatternMatch(string pattern, string value)
    	{
    		var regex = new Regex(pattern);

    		return !String.IsNullOrEmpty(value) && regex.IsMatch(value);
    	}

        /// <summary>
        /// Returns values from row in view in list 
        /// </summary>
        /// <param name="rowXml"></param>
        /// <param name="sourcList"></param>
        /// <param name="itemName"></param>
        /// <returns></returns>
		private static string GetValueFromXML(string rowXml, SPList sourcList, string itemName)
		{
			// Reads attribute "ows_" + internal name from the row XML root and formats it
			// according to the list field's type. GetFieldByInternalName throws for an unknown
			// name, and a missing attribute makes .Value throw NullReferenceException;
			// RegExpReplace catches both and applies its fallback.
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(rowXml);

			XmlElement root = doc.DocumentElement;
			SPField field = sourcList.Fields.GetFieldByInternalName(itemName);

		    // Each case fetches the field again as its concrete type and mostly returns
		    // GetFieldValueAsText. DateTime, URL and Note values get special handling.
		    switch (field.Type)
		    {
                case SPFieldType.Boolean:
                    SPFieldBoolean fieldBool = sourcList.Fields.GetFieldByInternalName(itemName) as SPFieldBoolean;
                    return fieldBool.GetFieldValueAsText(root.Attributes["ows_" + itemName].Value);

                case SPFieldType.Calculated:
                    SPFieldCalculated fieldCalculated = sourcList.Fields.GetFieldByInternalName(itemName) as SPFieldCalculated;
                    return fieldCalculated.GetFieldValueAsText(root.Attributes["ows_" + itemName].Value);

                case SPFieldType.Choice:
                    SPFieldChoice fieldChoice = sourcList.Fields.GetFieldByInternalName(itemName) as SPFieldChoice;
                    return fieldChoice.GetFieldValueAsText(root.Attributes["ows_" + itemName].Value);

                case SPFieldType.Currency:
                    SPFieldCurrency fieldCurrency = sourcList.Fields.GetFieldByInternalName(itemName) as SPFieldCurrency;
                    return fieldCurrency.GetFieldValueAsText(root.Attributes["ows_" + itemName].Value);

                case SPFieldType.DateTime:
                    // A trailing "Z" marks UTC: the Z is removed and the rest parsed as it stands.
                    // Any other value is taken as the web's local time and converted to UTC with
                    // the web's regional time zone, so both branches hand a UTC value to
                    // GetFieldValueAsText. Convert.ToDateTime uses the current culture, which
                    // reads ISO-style strings.
                    var strDate = root.Attributes["ows_" + itemName].Value;
                    DateTime date;
                    if (strDate.EndsWith("Z"))
                    {
                        strDate = strDate.Substring(0, strDate.Length - 1);
                        date = System.Convert.ToDateTime(strDate); // time in UTC
                    }
                    else
                    {
                        date = sourcList.ParentWeb.RegionalSettings.TimeZone.LocalTimeToUTC(System.Convert.ToDateTime(strDate));
                    }

                    SPFieldDateTime fieldDate = sourcList.Fields.GetFieldByInternalName(itemName) as SPFieldDateTime;
                    return fieldDate.GetFieldValueAsText(date);

                case SPFieldType.Lookup:
                    SPFieldLookup fieldLookup = sourcList.Fields.GetFieldByInternalName(itemName) as SPFieldLookup;
                    return fieldLookup.GetFieldValueAsText(root.Attributes["ows_" + itemName].Value);

                case SPFieldType.MultiChoice:
                    SPFieldMultiChoice fieldMChoice = sourcList.Fields.GetFieldByInternalName(itemName) as SPFieldMultiChoice;
                    return fieldMChoice.GetFieldValueAsText(root.Attributes["ows_" + itemName].Value);

                case SPFieldType.Number:
                    SPFieldNumber fieldNumber = sourcList.Fields.GetFieldByInternalName(itemName) as SPFieldNumber;
                    return fieldNumber.GetFieldValueAsText(root.Attributes["ows_" + itemName].Value);

                case SPFieldType.Text:
                    SPFieldText fieldText = sourcList.Fields.GetFieldByInternalName(itemName) as SPFieldText;
                    return fieldText.GetFieldValueAsText(root.Attributes["ows_" + itemName].Value);

                case SPFieldType.URL:
                    SPFieldUrl fieldUrl = sourcList.Fields.GetFieldByInternalName(itemName) as SPFieldUrl;
                    var fieldValue = fieldUrl.GetFieldValue(root.Attributes["ows_" + itemName].Value);
                    // When the description equals the URL (ignoring case) and is longer than 20
                    // characters, the link text is shortened to the last path segment with any
                    // query string removed. Example: ".../docs/report.aspx?id=4" shows as
                    // "report.aspx". The result is always an HTML anchor, whatever the channel.
                    if (fieldValue != null && fieldValue is SPFieldUrlValue)
                    {
                        var uValue = fieldValue as SPFieldUrlValue;
                        var text = uValue.Description;
                        if (uValue.Description.Equals(uValue.Url, StringComparison.OrdinalIgnoreCase))
                        {
                            text = uValue.Url;
                            if (text.Length > 20)
                            {
                                if (text.LastIndexOf("/") >= 0)
                                {
                                    text = text.Substring(text.LastIndexOf("/") + 1);
                                }
                                if (text.IndexOf("?") >= 0)
                                {
                                    text = text.Substring(0, text.IndexOf("?"));
                                }
                            }
                        }

                        return string.Format("<a href='{0}'>{1}</a>", uValue.Url, text);
                    }
                    else
                    {
                        // Used when GetFieldValue does not give an SPFieldUrlValue; the raw value
                        // is then formatted as plain text.
                        return fieldUrl.GetFieldValueAsText(root.Attributes["ows_" + itemName].Value);
                    }

                case SPFieldType.User:
                    SPFieldUser fieldUser = sourcList.Fields.GetFieldByInternalName(itemName) as SPFieldUser;
                    return fieldUser.GetFieldValueAsText(root.Attributes["ows_" + itemName].Value);
                   
                case SPFieldType.Note:
                    SPFieldMultiLineText fieldMultiLineText = sourcList.Fields.GetFieldByInternalName(itemName) as SPFieldMultiLineText;
                    // Multi-line text is rendered as HTML rather than plain text, so rich-text
                    // formatting survives into email bodies.
                    return fieldMultiLineText.GetFieldValueAsHtml(root.Attributes["ows_" + itemName].Value);

                default:
                    // Every other field type is formatted through the base SPField.
                    SPField fieldDefault = sourcList.Fields.GetFieldByInternalName(itemName);
                    return fieldDefault.GetFieldValueAsText(root.Attributes["ows_" + itemName].Value);
		    }
		}

        /// <summary>
        /// Sends messages through the communication provider of the configuration
        /// </summary>
        /// <param name="spConfigItem"></param>
        /// <param name="messList"></param>
		internal static AlertProcessingInfo SendMessages(SPListItem spConfigItem, List<SendPackage> messList)
		{
            // Sends a batch over the communication item that the configuration references. A
            // configuration list without a Communication column is first upgraded under elevated
            // privileges: the communication list is created if absent, a default SMTP entry is
            // added when the web has an outgoing mail server, and HotFixConfigList is run.
            AlertProcessingInfo messageSendResult = new AlertProcessingInfo();

            if (!spConfigItem.Fields.ContainsField("Communication"))
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = spConfigItem.ParentList.ParentWeb.Site)
                    using (SPWeb newWeb = site.OpenWeb())
                    {
                        // Communication List
                        if (!RecHelper.IsCommListExists(newWeb))
                        {
                            CommunicationList.CreateCommunicationList(newWeb);

                            if (Microsoft.SharePoint.Utilities.SPUtility.IsEmailServerSet(newWeb))
                            {
                                // The default SMTP entry is named "Default Smtp" and is only
                                // created when SPUtility reports that an email server is set for
                                // the web.
                                CommunicationList.AddCommunicationSettings(newWeb.Url, "Default Smtp", true, CommunicationType.SMTP.ToString(), true, string.Empty, 25, false, string.Empty, string.Empty, false, string.Empty, string.Empty, string.Empty);
                            }
                        }

                        ConfigList.HotFixConfigList(newWeb);
                    }
                });
            }

            SPListItem spCommItem = null;

            try
            {
                // The Communication column holds the ID of an item in the communication list. If
                // the ID is blank or unparsable, or the item is missing, every package counts as
                // an error and nothing is sent.
                spCommItem = CommunicationList.GetList(spConfigItem.ParentList.ParentWeb).GetItemById(int.Parse(spConfigItem["Communication"].ToString()));
            }
            catch (Exception ex)
            {
                messageSendResult.AddErrors(messList.Count, ex);
                return messageSendResult;
            }

            // ProviderType is compared with CommunicationType names. A value that matches no
            // branch returns the new, untouched result object.
            if (spCommItem["ProviderType"].ToString() == CommunicationType.SMTP.ToString())
			{
                // SMTP uses GetEmailRecipients, which gives address-checked and de-duplicated
                // email addresses. The other channels use GetRecipients.
                var recipients = GetEmailRecipients(spConfigItem);
                // With UseDefaultOutgoing set, the web application's outbound mail server is used
                // on port 25 with its sender address, no SSL and default credentials. A missing
                // outbound service throws out of this method.
                if (spCommItem["UseDefaultOutgoing"] != null && (bool)spCommItem["UseDefaultOutgoing"] == true)
                {
                    if (spConfigItem.ParentList.ParentWeb.Site.WebApplication.OutboundMailServiceInstance == null)
                        throw new Exception("SharePoint SMTP Mail Service is not configured");

                    messageSendResult = SendSmtpMessage(spConfigItem.ParentList.ParentWeb.Site.WebApplication.OutboundMailServiceInstance.Server.Address,
                                                25,
                                                spConfigItem.ParentList.ParentWeb.Site.WebApplication.OutboundMailSenderAddress,
                                                false,
                                                true,
                                                string.Empty,
                                                string.Empty,
                                                messList,
                                                recipients);
                }
                else
                {
                    // A custom server needs a non-empty FromContact and ServerHost and a
                    // ServerPort value; otherwise nothing is sent and the empty result is
                    // returned. Default credentials are used when UseCredentials is blank or
                    // false, and a blank login or password becomes an empty string.
                    if (spCommItem["FromContact"] != null && spCommItem["ServerHost"] != null &&
                        spCommItem["ServerPort"] != null && !string.IsNullOrEmpty(spCommItem["FromContact"].ToString()) &&
                        !string.IsNullOrEmpty(spCommItem["ServerHost"].ToString()))
                    {
                        messageSendResult = SendSmtpMessage(spCommItem["ServerHost"].ToString(),
                                                int.Parse(spCommItem["ServerPort"].ToString()),
                                                spCommItem["FromContact"].ToString(),
                                                spCommItem["UseSecurity"] != null && bool.Parse(spCommItem["UseSecurity"].ToString()),
                                                spCommItem["UseCredentials"] == null || !bool.Parse(spCommItem["UseCredentials"].ToString()),
                                                spCommItem["UserLogin"] == null ? string.Empty : spCommItem["UserLogin"].ToString(),
                                                spCommItem["UserPassword"] == null ? string.Empty : spCommItem["UserPassword"].ToString(),
                                                messList,
                                                recipients);
                    }
                }
            }
			#region SMPP
            else if (spCommItem["ProviderType"].ToString() == CommunicationType.SMS.ToString())
			{
                // Every one of the six columns must be filled before anything is sent over SMS.
                var recipients = GetRecipients(spConfigItem);
                if (spCommItem["FromContact"] != null && spCommItem["ServerHost"] != null && spCommItem["ServerPort"] != null &&
                    spCommItem["AddressRange"] != null && spCommItem["UserLogin"] != null && spCommItem["UserPassword"] != null &&
                    !string.IsNullOrEmpty(spCommItem["FromContact"].ToString()) &&
                    !string.IsNullOrEmpty(spCommItem["ServerHost"].ToString()) &&
                    !string.IsNullOrEmpty(spCommItem["AddressRange"].ToString()) &&
                    !string.IsNullOrEmpty(spCommItem["UserLogin"].ToString()) &&
                    !string.IsNullOrEmpty(spCommItem["UserPassword"].ToString()))
                {
                    // The columns are mapped as written here: AddressRange goes to SystemID,
                    // UserLogin to SystemType, and FromContact to AddressRange.
                    SmsSendJobDefinition smppPackage = new SmsSendJobDefinition();
                    smppPackage.ServerAddress = spCommItem["ServerHost"].ToString();
                    smppPackage.Port = int.Parse(spCommItem["ServerPort"].ToString());
                    smppPackage.SystemID = spCommItem["AddressRange"].ToString();
                    smppPackage.SystemType = spCommItem["UserLogin"].ToString();
                    smppPackage.Password = spCommItem["UserPassword"].ToString();
                    smppPackage.AddressRange = spCommItem["FromContact"].ToString();
                    smppPackage.DestinationAddresses = recipients;

                    // Each package is sent once, to all its destinations together, and counts as
                    // one success or one error. A package's own recipients replace the configured
                    // ones when it has any.
                    foreach (var item in messList)
                    {
                        smppPackage.DestinationAddresses = item.extRecipients.Count > 0 ? item.extRecipients : recipients;
                        smppPackage.ShortMessage = item.mess;

                        try
                        {
                            smppPackage.Send();
                            messageSendResult.SuccessCount++;
                        }
                        catch (Exception ex)
                        {
                            messageSendResult.AddErrors(1, ex);
                        }

                        // The condition uses counts accumulated over the whole batch. Once any
                        // earlier send has succeeded, every later package's IDs are also
                        // confirmed. When nothing has been attempted yet (both counts zero), the
                        // IDs are confirmed as well.
                        if (messageSendResult.SuccessCount > 0 || (messageSendResult.SuccessCount == 0 && messageSendResult.ErrorCount == 0))
                        {
                            // Message confirmation
                            messageSendResult.AddSuccessItems(item.ids);
                        }
                    }
                }
            }
			#endregion
			#region Clickatell
            else if (spCommItem["ProviderType"].ToString() == CommunicationType.Clickatell.ToString())
			{
                // ServerHost carries the API id for this provider, and FromContact is optional.
                // Each receiver gets its own call and is counted separately.
                var recipients = GetRecipients(spConfigItem);
                if (spCommItem["ServerHost"] != null && spCommItem["UserLogin"] != null && spCommItem["UserPassword"] != null &&
                    !string.IsNullOrEmpty(spCommItem["ServerHost"].ToString()) &&
                    !string.IsNullOrEmpty(spCommItem["UserLogin"].ToString()) &&
                    !string.IsNullOrEmpty(spCommItem["UserPassword"].ToString()))
                {
                    string user = spCommItem["UserLogin"].ToString();
                    string password = spCommItem["UserPassword"].ToString();
                    string api_id = spCommItem["ServerHost"].ToString();
                    string from = spCommItem["FromContact"] == null ? string.Empty : spCommItem["FromContact"].ToString();

                    foreach (var item in messList)
                    {
                        var recvers = new List<string>();
                        if (item.extRecipients.Count > 0)
                            recvers.AddRange(item.extRecipients);
                        else
                            recvers.AddRange(recipients);

                        foreach (string receiver in recvers)
                        {
                            try
                            {
                                Net.Clickatell.ClickatellApiRest.SendMessage(user, password, api_id, from, receiver, item.mess);
                                messageSendResult.SuccessCount++;
                            }
                            catch (Exception ex)
                            {
                                messageSendResult.AddErrors(1, ex);
                            }
                        }
                                            
                        // The same cumulative confirmation rule as the SMS branch, applied after
                        // all receivers of a package have been tried.
                        if (messageSendResult.SuccessCount > 0 || (messageSendResult.SuccessCount == 0 && messageSendResult.ErrorCount == 0))
                        {
                            // Message confirmation
                            messageSendResult.AddSuccessItems(item.ids);
                        }
                    }
                }
            }
			#endregion
			#region OMS.SMS
            else if (spCommItem["ProviderType"].ToString() == CommunicationType.OMS.ToString())
			{
				// All receivers of a package go in a single call. A false return counts as one
				// error, recorded with no exception object.
				var recipients = GetRecipients(spConfigItem);
                if (spCommItem["ServerHost"] != null && spCommItem["UserLogin"] != null && spCommItem["UserPassword"] != null &&
                    !string.IsNullOrEmpty(spCommItem["ServerHost"].ToString()) &&
                    !string.IsNullOrEmpty(spCommItem["UserLogin"].ToString()) &&
                    !string.IsNullOrEmpty(spCommItem["UserPassword"].ToString()))
                {
                    string user = spCommItem["UserLogin"].ToString();
                    string password = spCommItem["UserPassword"].ToString();
                    string host = spCommItem["ServerHost"].ToString();

                    foreach (var item in messList)
                    {
                        var extRecipients = new List<string>();
                        if (item.extRecipients.Count > 0)
                            extRecipients.AddRange(item.extRecipients);
                        else
                            extRecipients.AddRange(recipients);

                        // Provider failures come back as false rather than as an exception, which
                        // is why there is no try block around this call.
                        bool result = Net.Oms.OmsNotificationProvider.SendMessage(user, password, extRecipients.ToArray(), item.mess, host);
                        if (result)
                        {
                            messageSendResult.SuccessCount++;
                        }
                        else
                        {
                            messageSendResult.AddErrors(1, null);
                        }
                        
                        if (messageSendResult.SuccessCount > 0 || (messageSendResult.SuccessCount == 0 && messageSendResult.ErrorCount == 0))
                        {
                            // Message confirmation
                            messageSendResult.AddSuccessItems(item.ids);
                        }
                    }
                }
            }
			#endregion
            else if (spCommItem["ProviderType"].ToString() == CommunicationType.XMPP.ToString())
            {
                // A single XmppAlertSender instance is reused: Body is set once per package and
                // RecipientJid once per receiver.
                var recipients = GetRecipients(spConfigItem);
                if (spCommItem["ServerHost"] != null && spCommItem["UserLogin"] != null && spCommItem["UserPassword"] != null &&
                    !string.IsNullOrEmpty(spCommItem["ServerHost"].ToString()) &&
                    !string.IsNullOrEmpty(spCommItem["UserLogin"].ToString()) &&
                    !string.IsNullOrEmpty(spCommItem["UserPassword"].ToString()))
                {
                    string user = spCommItem["UserLogin"].ToString();
                    string password = spCommItem["UserPassword"].ToString();
                    string host = spCommItem["ServerHost"].ToString();
                    string serverPort = spCommItem["ServerPort"].ToString();
                    XmppAlertSender xmppPackage = new XmppAlertSender();
                    xmppPackage.SenderJid = user;
                    xmppPackage.Host = host;
                    xmppPackage.Password = password;

                    // TryParse overwrites the 5222 initial value in every case. On a parse failure
                    // Port is simply not assigned, so the sender keeps its own value.
                    int port = 5222;
                    if (int.TryParse(serverPort, out port))
                    {
                        xmppPackage.Port = port;
                    }
                    
                    foreach (var item in messList)
                    {
                        List<string> listReceivers = new List<string>();
                        if (item.extRecipients.Count > 0)
                            listReceivers.AddRange(item.extRecipients);
                        else
                            listReceivers.AddRange(recipients);
                        xmppPackage.Body = item.mess;
                        foreach (string receiver in listReceivers)
                        {
                            xmppPackage.RecipientJid = receiver;
                            bool success = false;
                            try
                            {
                                // Exceptions are swallowed and recorded as errors with no
                                // exception object, so XMPP failure details do not reach the
                                // result.
                                xmppPackage.Send();
                                success = true;
                            }
                            catch { }
                            if (success)
                            {
                                messageSendResult.SuccessCount++;
                            }
                            else
                            {
                                messageSendResult.AddErrors(1, null);
                            }
                        }

                        if (messageSendResult.SuccessCount > 0 || (messageSendResult.SuccessCount == 0 && messageSendResult.ErrorCount == 0))
                        {
                            // Message confirmation
                            messageSendResult.AddSuccessItems(item.ids);
                        }
                    }
                }
            }

            return messageSendResult;
		}

        /// <summary>
        /// One SmtpClient serves the whole batch. Each non-null package becomes a single
        /// MailMessage that is sent once per address after clearing To, so recipients never see
        /// each other and a bad address fails only its own send. Success and error counts are
        /// therefore per address, not per package.
        /// </summary>
        private static AlertProcessingInfo SendSmtpMessage(string hostSrv,
                                                         int port,
                                                         string fromAddr,
                                                         bool useSSL,
                                                         bool useDefCred,
                                                         string login,
                                                         string password, 
                                                         List<SendPackage> messList,
                                                         List<string> recipients)
        {
            // The package list is required; a null recipients list, by contrast, just means no
            // fallback addresses.
            if (messList == null)
            {
                throw new ArgumentNullException("messList");
            }

            // Send Email
            AlertProcessingInfo messageSendResult = new AlertProcessingInfo();

            SmtpClient smtpClient = new SmtpClient();
            smtpClient.Host = hostSrv;
            smtpClient.Port = port;
            smtpClient.EnableSsl = useSSL;
            // Without a login no credentials are set: Mono's SmtpClient has no default credentials (its setter throws).
            
            if (!useDefCred)
            {
                NetworkCredential credentials = new NetworkCredential();
                credentials.UserName = login;
                credentials.Password = password;

                smtpClient.Credentials = credentials;
            }

            foreach (SendPackage spmessage in messList)
            {
                if (spmessage != null)
                {
                    MailMessage message = new MailMessage();
                    // An invalid sender address makes MailAddress throw a FormatException here,
                    // outside the per-address try block, so it ends the whole batch.
                    message.From = new MailAddress(fromAddr);
                    message.IsBodyHtml = true;
                    message.Priority = MailPriority.Normal;
                    message.Subject = spmessage.subject;
                    // Bodies are marked as HTML because GetMessage turns SMTP line breaks into <br
                    // /> and link placeholders into anchors.
                    message.Body = GetMessageText(spmessage.mess);

                    // resolve attaches
                    if (spmessage.attaches != null && spmessage.attaches.Count > 0)
                    {
                        foreach (SPFile spFile in spmessage.attaches)
                        {
                            if (spFile != null)
                            {
                                // A file that cannot be opened is skipped without any record, and
                                // the mail is still sent without it.
                                try
                                {
                                    Attachment attach = new Attachment(spFile.OpenBinaryStream(), spFile.Name);
                                    message.Attachments.Add(attach);
                                }
                                catch (Exception) { }
                            }
                        }
                    }

                    // A package's own recipients take priority. When it has none and recipients is
                    // null, the address list is empty and nothing is sent for that package.
                    var addresses = new List<string>();
                    if (spmessage.extRecipients != null && spmessage.extRecipients.Count > 0)
                        addresses.AddRange(spmessage.extRecipients);
                    else if (recipients != null)
                        addresses.AddRange(recipients);

                    foreach (string to in addresses)
                    {
                        try
                        {
                            message.To.Clear();
                            message.To.Add(to);

                            smtpClient.Send(message);
                            messageSendResult.SuccessCount++;
                        }
                        catch (Exception ex)
                        {
                            messageSendResult.AddErrors(1, ex);
                            PriradorTraceProvider.WriteException(ex);
                        }
                    }

                    // Confirmation follows the same cumulative rule as the other channels. A
                    // package with no addresses, sent while both counts are still zero, is
                    // confirmed even though no mail went out.
                    if (messageSendResult.SuccessCount > 0 || (messageSendResult.SuccessCount == 0 && messageSendResult.ErrorCount == 0))
                    {
                        // Message confirmation
                        messageSendResult.AddSuccessItems(spmessage.ids);
                    }
                }
            }

            return messageSendResult;
        }

		/// <summary>
		/// Returns true if list exists
		/// Воврващает true если лист существует в этом топике
		/// </summary>
		/// <param name="WEB">Sharepoint collection</param>
		/// <param name="name">List name</param>
		/// <returns>bool</returns>
		internal static bool IsListExist(SPWeb WEB, string name)
		{
			// Scans all lists of the web and compares Title with an exact, case-sensitive match.
			// The first hit ends the loop.
			bool result = false;
			foreach (SPList list in WEB.Lists)
			{
				if (list.Title == name)
				{
					result = true;
					break;
				}
			}

			return result;
		}

        /// <summary>
        /// Sends reminders for the items of the list set in the notification configuration
        /// </summary>
        /// <param name="spNotificationConfig"></param>
        /// <param name="now"></param>
        internal static void SendMessages(SPListItem spNotificationConfig, DateTime now)
        {
            // Entry point for reminders. Under elevated privileges it opens the source web from
            // "Alert List Site Path", checks that the date column is a DateTime field or a
            // calculated field with DateTime output, and then runs one of two modes. If either
            // check fails, the method returns without sending anything.
            if (spNotificationConfig["Alert Status"].ToString() == "Disable")
                return;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                string sourceSiteUrl = spNotificationConfig["Alert List Site Path"].ToString();
                // The SPSite and SPWeb opened here are disposed when the delegate ends; sourceList
                // and the source items belong to this web.
                using (SPSite site = new SPSite(sourceSiteUrl))
                using (SPWeb parentWeb = site.OpenWeb())
            {

                    try
                    {
                        string dateColumn = spNotificationConfig["RemindDueField"].ToString();

                        string sourceListName = spNotificationConfig["Alert List"].ToString();

                        SPList sourceList = parentWeb.Lists[sourceListName];

                        SPField field = sourceList.Fields.GetFieldByInternalName(dateColumn);
                        //Check if selected field is DateTime or Simple Calculation column with type=Date
                        SPFieldDateTime dateColumnField = field as SPFieldDateTime;
                        SPFieldCalculated dateColumnFieldCalc = field as SPFieldCalculated;

                        // A column of any other type ends the run silently, with no log record and
                        // no status update.
                        if (dateColumnField == null)
                        {
                            if (dateColumnFieldCalc == null || dateColumnFieldCalc.OutputType != SPFieldType.DateTime)
                            {
                                return;
                            }
                        }


                        // MinValue acts as "no daily time". When RemindForDateDateTime is blank or
                        // cannot be parsed, the offset mode driven by Email Frequency runs instead
                        // of the daily digest.
                        DateTime spNotificationDT = DateTime.MinValue;

                        try
                        {
                            //RemindForDateDateTime – время, когда неоходимо выслать напоминания (указывается с точностью до минут)//
                            spNotificationDT = DateTime.Parse(spNotificationConfig["RemindForDateDateTime"].ToString(), CultureInfo.InvariantCulture);

                        }
                        catch { }

                        // Bold subjects, the summary title and <hr /> separators are only used for
                        // SMTP, or when no type is set. Other channels get plain text separated by
                        // CRLF.
                        bool useSubjectForEmailSummary = false;
                        if (spNotificationConfig["CommunicationType"] == null
                            || spNotificationConfig["CommunicationType"].ToString() == CommunicationType.SMTP.ToString())
                        {
                            useSubjectForEmailSummary = true;
                        }

                        //Проверка искомий условий
                        if (spNotificationDT > DateTime.MinValue)
                        {
                            //Время ДАТА

                            if (now.TimeOfDay >= spNotificationDT.TimeOfDay)
                            {
                                //Один раз в день

                                DateTime lastRunDate = ReminderLogList.GetLastTimeRecord(
                                    spNotificationConfig.ParentList.ParentWeb, spNotificationConfig.ID,
                                    spNotificationConfig["Alert List Site Path"].ToString(),
                                    spNotificationConfig["Alert List"].ToString(),
                                    -1);

                                // The daily digest runs at most once per calendar day: only after
                                // now reaches the configured time of day, and only if no log
                                // record with item -1 exists for today. Example: configured 08:00,
                                // now 09:15, last record yesterday, so it runs. The record is
                                // written only after a confirmed send, so a day with failed sends
                                // is tried again on later runs.
                                if (lastRunDate == DateTime.MinValue || lastRunDate.Date < now.Date)
                                {
                                    List<SendPackage> messList = new List<SendPackage>();

                                    SPListItemCollection spItems = GetItemCollection(spNotificationConfig, sourceList);

                                    foreach (SPListItem spItem in spItems)
                                    {
                                        try
                                        {
                                            var item = spItem[dateColumn];

                                            // Null or unreadable values come back without a value,
                                            // and the item is skipped.
                                            var dt = Convert(item);
                                            if (!dt.HasValue)
                                                continue;

                                            DateTime dateValue = dt.Value;
                                            // The due date is converted from web local time to UTC
                                            // before being compared with now.
                                            dateValue = sourceList.ParentWeb.RegionalSettings.TimeZone.LocalTimeToUTC(dateValue);

                                            // An item is included when its due date is the day
                                            // after now's date, so the digest lists items due
                                            // tomorrow.
                                            if (dateValue.Date == now.Date.AddDays(1))
                                            {
                                                // One package per due item; these are merged into a
                                                // single summary below rather than sent one by one.
                                                SendPackage spMessage = GetSendPackage(spNotificationConfig, spItem);

                                                messList.Add(spMessage);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            PriradorTraceProvider.WriteException(ex);
                                        }
                                    }//End of foreach item...

                                    if (messList.Count > 0)
                                    {
                                        AlertProcessingInfo sendResult = null;

                                        // Merges all packages into one summary package, which is
                                        // sent once. Its ids collect every item's IDs so that one
                                        // confirmation covers them all. extRecipients is
                                        // overwritten on each pass, so the last package's list is
                                        // the one used.
                                        SendPackage beforeResult = new SendPackage();
                                        var listIds = new List<int>();

                                        if (useSubjectForEmailSummary)
                                        {
                                            // The summary subject is "<config title> - <Summary
                                            // Text>". Both columns must be filled, or ToString
                                            // throws.
                                            beforeResult.subject = string.Format("{0} - {1}", spNotificationConfig[SPBuiltInFieldId.Title].ToString(), spNotificationConfig["Summary Text"].ToString());
                                        }
                                        else
                                        {
                                            beforeResult.subject = string.Empty;
                                        }

                                        string messageText = string.Empty;

                                        foreach (var item in messList)
                                        {
                                            if (useSubjectForEmailSummary)
                                            {
                                                // Each item's own subject becomes a bold heading in
                                                // the body, because the summary mail has only one
                                                // real subject line.
                                                messageText += string.Format("<b>{0}</b><br />", item.subject);
                                            }

                                            messageText += item.mess;

                                            if (spNotificationConfig["IncludeAttachments"] != null &&
                                                (bool) spNotificationConfig["IncludeAttachments"] == true)
                                            {
                                                var hostPath = string.Empty;
                                                if (spNotificationConfig["External Host Path"] != null &&
                                                    !string.IsNullOrEmpty(spNotificationConfig["External Host Path"].ToString()))
                                                {
                                                    hostPath = spNotificationConfig["External Host Path"].ToString();
                                                }

                                                // Attachments are added to the summary as links,
                                                // built from the host path or site URL plus each
                                                // file's server-relative URL. The summary package
                                                // itself has no attaches, so no files are attached.
                                                var hostUrl = sourceList.ParentWeb.Site.Url;
                                                if (!string.IsNullOrEmpty(hostPath)) hostUrl = hostPath;
                                                if (hostUrl.EndsWith("/")) hostUrl = hostUrl.Substring(0, hostUrl.Length - 1);

                                                if (item.attaches != null && item.attaches.Count > 0)
                                                {
                                                    messageText += "<br />";
                                                    foreach (var file in item.attaches)
                                                    {
                                                        messageText += string.Format("<a href='{0}{1}'>{2}</a> <br />", hostUrl, file.ServerRelativeUrl, file.Name);
                                                    }
                                                }
                                            }

                                            if (useSubjectForEmailSummary)
                                            {
                                                messageText += "<hr />";
                                            }
                                            else
                                            {
                                                // Non-SMTP summaries separate items with a line
                                                // break instead of the HTML rule.
                                                messageText += "\r\n";
                                            }

                                            listIds.AddRange(item.ids);
                                            beforeResult.extRecipients = item.extRecipients;
                                        }

                                        beforeResult.mess = messageText;
                                        beforeResult.ids = listIds;

                                        // The summary goes out as a one-package batch through the
                                        // channel dispatcher.
                                        sendResult = SendMessages(spNotificationConfig, new List<SendPackage>() { beforeResult });
                                        // The -1 item ID marks the daily digest record that
                                        // GetLastTimeRecord looks for above. It is written only
                                        // when at least one ID was confirmed.
                                        if (sendResult != null && sendResult.SuccessItems.Count > 0)
                                        {
                                            // Add LOG RECORD
                                            ReminderLogList.AddLogRecord(spNotificationConfig.ParentList.ParentWeb.Url,
                                                                         spNotificationConfig.ID,
                                                                         sourceSiteUrl,
                                                                         sourceListName, -1, now);

                                            // AllowUnsafeUpdates is switched on only around Update
                                            // on the configuration item, then switched off again.
                                            spNotificationConfig.ParentList.ParentWeb.AllowUnsafeUpdates = true;

                                            // Last Run Date is stamped on every recorded run;
                                            // Alert Last Run only when at least one send
                                            // succeeded.
                                            DateTime executeTime = DateTime.UtcNow;
                                            spNotificationConfig["Last Run Date"] = executeTime;
                                            if (sendResult.SuccessCount > 0)
                                            {
                                                spNotificationConfig["Alert Last Run"] = executeTime;
                                            }

                                            // All failed gives "Failed", all succeeded gives
                                            // "Succeded" (the spelling stored in the column), and
                                            // a mixed run stores both counts in one text.
                                            if (sendResult.SuccessCount == 0 && sendResult.ErrorCount > 0)
                                            {
                                                spNotificationConfig["Last Run Status"] = "Failed";
                                            }
                                            else if (sendResult.SuccessCount > 0 && sendResult.ErrorCount == 0)
                                            {
                                                spNotificationConfig["Last Run Status"] = "Succeded";
                                            }
                                            else
                                            {
                                                spNotificationConfig["Last Run Status"] = string.Format("Succeded: {0} items.\r\nFailed: {1} items.", sendResult.SuccessCount, sendResult.ErrorCount);
                                            }

                                            spNotificationConfig.Update();
                                            spNotificationConfig.ParentList.ParentWeb.AllowUnsafeUpdates = false;
                                        }
                                    }
                                }
                            }//
                        }//
                        else
                        {
                            //Время ДОБАВЛЕНИЯ

                            string timeSpanStr = spNotificationConfig["Email Frequency"].ToString();
                            // Email Frequency is a signed number of minutes. A non-integer value
                            // returns without sending, and a blank column throws into the outer
                            // catch.
                            int offsetMinutes = 0;
                            if (!int.TryParse(timeSpanStr, out offsetMinutes)) return;
						
		                    // In this mode each due item is sent as its own package, not merged
		                    // into a summary.
		                    List<SendPackage> messList = new List<SendPackage>();
                        	
		                    SPListItemCollection spItems = GetItemCollection(spNotificationConfig, sourceList);

		                    foreach (SPListItem spItem in spItems)
		                    {
            					try
            					{
            						var item = spItem[dateColumn];
            						var dt = Convert(item);
            						if (!dt.HasValue)
            							continue;

            						DateTime dateValue = dt.Value;
            						
            						dateValue = sourceList.ParentWeb.RegionalSettings.TimeZone.LocalTimeToUTC(dateValue);
										
            						// The sign of the offset picks the rule below; the span always
            						// holds its magnitude.
            						TimeSpan periodSpan = new TimeSpan(0, Math.Abs(offsetMinutes), 0);
						
            						/* 
                                     * Negative offset means "Anticipation". 
                                     * For example for offset -20 min, if a task is due to 8:30, 
                                     * we should consider it fit only if Task.ReminderDate is less than 8:10 
                                     * (or, in general case, when the difference is greater than offset in minutes) 
                                     */

                                    bool condIsMet=false;
				                    // Negative offset: the item qualifies when its due time is
				                    // between now and now + |offset|, and is skipped if its
				                    // per-item log record is at or after due − |offset|. Example:
				                    // -20, due 08:30, now 08:15 gives a difference of 15 minutes,
				                    // so it qualifies; a record at 08:12 (after 08:10) blocks it.
				                    if (offsetMinutes < 0)
				                    {
					                    var diff = dateValue.Subtract(now);
                                        if (diff >= TimeSpan.Zero && diff <= periodSpan)
                                        {
                                            var lastRunDateA = ReminderLogList.GetLastTimeRecord(
                                                spNotificationConfig.ParentList.ParentWeb,
                                                spNotificationConfig.ID,
                                                spNotificationConfig["Alert List Site Path"].ToString(),
                                                spNotificationConfig["Alert List"].ToString(),
                                                spItem.ID);
                                            
                                            if (!(lastRunDateA > DateTime.MinValue && lastRunDateA >= dateValue.Subtract(periodSpan)))
                                            {
					                            condIsMet=true;
                                            }
                                        }
				                    }
                                    else
				                    {
					                    // Positive offset: the item qualifies once at least offset
					                    // minutes have passed since the due time, and is skipped
					                    // if its record is at or after due + offset. Example: 30,
					                    // due 08:00, now 08:45 qualifies; a record at 08:40 (after
					                    // 08:30) blocks it. now is compared directly with the
					                    // UTC-converted due date.
					                    var diff = now.Subtract(dateValue);
                                        if (diff >= TimeSpan.Zero && diff >= periodSpan)
                                        {
                                            var lastRunDateA = ReminderLogList.GetLastTimeRecord(
                                                spNotificationConfig.ParentList.ParentWeb,
                                                spNotificationConfig.ID,
                                                spNotificationConfig["Alert List Site Path"].ToString(),
                                                spNotificationConfig["Alert List"].ToString(),
                                                spItem.ID);

                                            if (!(lastRunDateA > DateTime.MinValue && lastRunDateA >= dateValue.Add(periodSpan)))
                                            {
					                            condIsMet=true;
                                            }
                                        }
				                    }
		            					
		            					
		            					// A package is only built for items that pass the check,
		            					// so attachments are not read for the others.
		            					if (condIsMet)
		            					{
		            						var spMessage = GetSendPackage(spNotificationConfig, spItem);

		            						messList.Add(spMessage);
		            					}
		            				}
		            				catch (Exception ex)
		            				{
		            					// One item's failure is traced and the loop moves on to
		            					// the rest.
		            					PriradorTraceProvider.WriteException(ex);
		            				}
            			
		            			}//End of foreach item...

            					if (messList.Count > 0)
		                    {
		                        // All qualifying items go out in one call, but as separate
		                        // packages, each with its own subject.
		                        AlertProcessingInfo sendResult = SendMessages(spNotificationConfig, messList);
                                if (sendResult != null)
		                        {
                                    // Add LOG RECORD
                                    foreach(var confirmedId in sendResult.SuccessItems)
                                    {
                                        // One log record per confirmed item ID. These are the
                                        // records the offset checks above look up on later runs to
                                        // avoid sending again.
                                        ReminderLogList.AddLogRecord(spNotificationConfig.ParentList.ParentWeb.Url,
                                                                 spNotificationConfig.ID,
                                                                 sourceSiteUrl,
                                                                 sourceListName,
                                                                 confirmedId,
                                                                 now);
                                    }

		                            // Run status is written the same way as in the daily digest,
		                            // except that a run with no confirmed IDs still updates it
		                            // here.
		                            spNotificationConfig.ParentList.ParentWeb.AllowUnsafeUpdates = true;

		                            DateTime executeTime = DateTime.UtcNow;
		                            spNotificationConfig["Last Run Date"] = executeTime;
		                            if (sendResult.SuccessCount > 0)
		                            {
		                                spNotificationConfig["Alert Last Run"] = executeTime;
		                            }

		                            if (sendResult.SuccessCount == 0 && sendResult.ErrorCount > 0)
		                            {
		                                spNotificationConfig["Last Run Status"] = "Failed";
		                            }
		                            else if (sendResult.SuccessCount > 0 && sendResult.ErrorCount == 0)
		                            {
		                                spNotificationConfig["Last Run Status"] = "Succeded";
		                            }
		                            else
		                            {
		                                spNotificationConfig["Last Run Status"] = string.Format("Succeded: {0} items.\r\nFailed: {1} items.", sendResult.SuccessCount, sendResult.ErrorCount);
		                            }

		                            spNotificationConfig.Update();
		                            spNotificationConfig.ParentList.ParentWeb.AllowUnsafeUpdates = false;
		                        }
		                    }		
		                    	
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure inside the reminder run, including a send exception, is only
                        // traced; the caller sees a normal return.
                        PriradorTraceProvider.WriteException(ex);
                    }
            }
            });
        }

        /// <summary>
        /// Turns a field value into a date. A DateTime is returned as is. A string is parsed from
        /// the XML date format, with a leading "datetime;#" keyword of any case removed first.
        /// Null, other types and unparsable strings give null.
        /// </summary>
        private static DateTime? Convert(object item)
        {
            if (item == null)
                return null;
            if (item is DateTime)
                return (DateTime)item;
            if (item is string)
            {
                try
                {
                    // At customer env date and time were stored in DB as string "DateTime;#2012-06-12T17:00:00Z"
                    var strValue = item.ToString();
                    // Substring(10) removes exactly the ten characters of "datetime;#".
                    if (strValue.StartsWith("datetime;#", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // cut off date and hour string keyword
                        var value = SPUtility.CreateSystemDateTimeFromXmlDataDateTimeFormat(strValue.Substring(10));
                        return value;
                    }
                    var result = SPUtility.CreateSystemDateTimeFromXmlDataDateTimeFormat(strValue);
                    return result;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// !!! Removes tag
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private static string RemoveWhere(string p)
        {
            // Wraps the fragment in <Query> so that a CAML string with sibling elements such as
            // <OrderBy> still loads as XML. Returns the inner XML of <Where> so the condition can
            // be nested under <And>; siblings of <Where> are dropped. A fragment without <Where>
            // is returned as it came, and invalid XML throws.
            var doc = new XmlDocument();
            doc.LoadXml("<Query>" + p + "</Query>");
            var node = doc.SelectSingleNode("Query/Where");
            if (node != null)
            {
                return node.InnerXml;
            }
            
            return p;
        }

        /// <summary>
        /// Picks the source items for reminders. "2" means a named view, "3" a stored CAML query,
        /// and any other value all items, or the month's expanded occurrences for calendar lists. A
        /// blank Query Type, view name or query returns null.
        /// </summary>
        private static SPListItemCollection GetItemCollection(SPListItem spConfigItem, SPList list)
        {
            if (spConfigItem == null)
            {
                throw new ArgumentNullException("configItem");
            }

            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            SPListItemCollection spItems = null;

            if (spConfigItem["Query Type"] != null)
            {
                // "View"                   2                          View
                // "Query"                  3                          CAML Query
                // all lists                1                          CAML Query

                switch (spConfigItem["Query Type"].ToString())
                {
                    case "2":
                        {
                            // The view is looked up by name, and its own filter and row limit
                            // decide which items are returned.
                            if (!string.IsNullOrEmpty(spConfigItem["Alert List View"].ToString()))
                            {
                                SPView viewUsed = list.Views[spConfigItem["Alert List View"].ToString()];
                                spItems = list.GetItems(viewUsed);
                            }
                        }
                        break;

                    case "3":
                        {
                            if (!string.IsNullOrEmpty(spConfigItem["CAML Query"].ToString()))
                            {
                                // Lists with an fRecurrence field are treated as calendars:
                                // recurrences are expanded and limited to the month around now,
                                // joined with the stored condition by <And>.
                                if (list.Fields.ContainsField("fRecurrence"))
                                {
                                    SPQuery query;
                                    string queryString;
                                    query = new SPQuery();
                                    query.ExpandRecurrence = true;
                                    queryString = spConfigItem["CAML Query"].ToString();
                                    if (!string.IsNullOrEmpty(queryString))
                                    {
                                        queryString = @"<Where><And><DateRangesOverlap><FieldRef Name=""EventDate"" /><FieldRef Name=""EndDate"" /><FieldRef Name=""RecurrenceID"" /><Value Type=""DateTime""><Month /></Value></DateRangesOverlap>" + RemoveWhere(queryString) + "</And></Where>";
                                    }
                                    else
                                    {
                                        queryString = @"<Where><DateRangesOverlap><FieldRef Name=""EventDate"" /><FieldRef Name=""EndDate"" /><FieldRef Name=""RecurrenceID"" /><Value Type=""DateTime""><Month /></Value></DateRangesOverlap></Where>";
                                    }
                                    // The combined query is passed through
                                    // CamlQueryResolver.Resolve before use, like the plain query
                                    // below.
                                    query.Query = CamlQueryResolver.Resolve(queryString);
                                    query.CalendarDate = DateTime.Now;
                                    spItems = list.GetItems(query);
                                }
                                else
                                {
                                    SPQuery query = new SPQuery();
                                    query.Query = CamlQueryResolver.Resolve(spConfigItem["CAML Query"].ToString());
                                    spItems = list.GetItems(query);
                                }
                            }
                        }
                        break;

                    default:
                        {
                            if (list.Fields.ContainsField("fRecurrence"))
                            {
                                var query = new SPQuery();
                                query.ExpandRecurrence = true;
                                query.Query = @"<Where><DateRangesOverlap><FieldRef Name=""EventDate"" /><FieldRef Name=""EndDate"" /><FieldRef Name=""RecurrenceID"" /><Value Type=""DateTime""><Month /></Value></DateRangesOverlap></Where>";
                                query.CalendarDate = DateTime.Now;
                                spItems = list.GetItems(query);
                            }
                            else
                            {
                                // Non-calendar lists with no query type filter return every item
                                // in the list.
                                spItems = list.Items;
                            }
                        }
                        break;
                }
            }

            return spItems;
        }

		#region send email

        /// <summary>
        /// Trims the text and accepts it only if it contains "@". It is added unless an identical
        /// string is already present; the comparison is case-sensitive. Returns true for any
        /// accepted address, even a duplicate, so callers also use it to test whether an entry is
        /// already an email.
        /// </summary>
        private static bool AddAddress(List<string> list, string email)
        {
            if (!string.IsNullOrEmpty(email))
            {
                email = email.Trim();
                if (email.Contains("@"))
                {
                    if (!list.Contains(email))
                        list.Add(email);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns email addresses from a single SharePoint Account
        /// </summary>
        private static string[] GetReceiverEmally(SPWeb parentWeb, string account)
        {
            // Resolves an account name to addresses. It tries the root web's AllUsers, then
            // EnsureUser. A user with an email returns at once, and a domain group is expanded
            // through GetUserLogins. If neither returns, LDAP is tried, and its list replaces
            // anything gathered so far unless the LDAP step throws.
            if (parentWeb == null)
            {
                throw new ArgumentNullException("parentWeb");
            }

            if (String.IsNullOrEmpty(account))
            {
                return new string[0];
            }
            
            account = account.Trim();

            List<string> emails = new List<string>();
            try
            {
                SPUser spUser = parentWeb.Site.RootWeb.AllUsers[account];

                if (!spUser.IsDomainGroup)
                {
                    if (AddAddress(emails, spUser.Email))
                    {
                        return emails.ToArray();
                    }
                }
                else
                {
                    var logins = GetUserLogins(parentWeb, spUser.Name);
                    foreach (var login in logins)
                    {
                        AddAddress(emails, login);
                    }
                }
            }
            catch 
            {
                try
                {
                    SPUser spUser = parentWeb.Site.RootWeb.EnsureUser(account);

                    if (!spUser.IsDomainGroup)
                    {
                        if (AddAddress(emails, spUser.Email))
                        {
                            return emails.ToArray();
                        }
                    }
                    else
                    {
                        var logins = GetUserLogins(parentWeb, spUser.Name);
                        foreach (var login in logins)
                        {
                            AddAddress(emails, login);
                        }
                    }
                }
                catch { }
 
            }

            try
            {
                List<string> logins = new List<string>();
                string recipient = account;

                #region LDAP 
                string ldapServer = string.Empty;
                string ldapUserName = string.Empty;
                string ldapPassword = string.Empty;
                try
                {
                    // LDAP server and credentials come from the PriradorAlertSettings object
                    // stored on the web application. If it is missing or unreadable, everything
                    // stays empty.
                    PriradorAlertSettings ldapSettings = parentWeb.Site.WebApplication.GetChild<PriradorAlertSettings>("PriradorAlertSettings");
                    if (ldapSettings != null)
                    {
                        ldapServer = ldapSettings.Domain;
                        ldapUserName = ldapSettings.User;
                        ldapPassword = ldapSettings.Password;
                    }
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteException(ex);
                }


                if (recipient.Contains("\\"))
                {
                    if (string.IsNullOrEmpty(ldapServer))
                    {
                        // combine ldap server with account
                        ldapServer = recipient.Substring(0, recipient.IndexOf('\\'));
                    }

                    recipient = recipient.Substring(recipient.IndexOf('\\') + 1);
                }
                #endregion

                string fullLDAPprefix = string.Format("LDAP://{0}", ldapServer);

                DirectoryEntry entry = null;
                // Explicit LDAP credentials are used only when both user and password are set;
                // otherwise the process identity binds.
                if (!string.IsNullOrEmpty(ldapUserName) && !string.IsNullOrEmpty(ldapPassword))
                {
                    entry = LdapUtility.GetUserOrGroupDirectoryEntry(fullLDAPprefix, recipient, ldapUserName, ldapPassword);
                }
                else
                {
                    entry = LdapUtility.GetUserOrGroupDirectoryEntry(fullLDAPprefix, recipient);
                }
                // A null entry makes RetrieveUserEmails throw. The exception is traced, and the
                // method returns whatever addresses were gathered before LDAP.
                RetrieveUserEmails(fullLDAPprefix, entry, logins);

				return logins.ToArray();
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteException(ex);
            }

            return emails.ToArray();
        }

        /// <summary>
        /// Collects member email addresses of a group, despite the method name. SharePoint groups,
        /// security groups and distribution lists are expanded recursively. A nested group with no
        /// resolvable members adds its own email instead. At most 1000 principals are read per
        /// group, and the overflow flag is not checked.
        /// </summary>
        private static List<string> GetUserLogins(SPWeb parentWeb, string ADGrpName)
        {
            List<string> emails = new List<string>();
            try
            {
                bool totalUsersInGroupIsMoreThanMaxCount;
                Microsoft.SharePoint.Utilities.SPPrincipalInfo[] infos = Microsoft.SharePoint.Utilities.SPUtility.GetPrincipalsInGroup(parentWeb, ADGrpName, 1000, out totalUsersInGroupIsMoreThanMaxCount);
                foreach (var info in infos)
                {
                    switch (info.PrincipalType)
                    {
                        case SPPrincipalType.SecurityGroup: // AD Group
                        case SPPrincipalType.DistributionList: // Std Grp
                        case SPPrincipalType.SharePointGroup: // SharePoint Group
                            var user = GetUserLogins(parentWeb, info.LoginName);
                            if (user.Count > 0)
                            {
                                emails.AddRange(user);
                            }
                            else
                            {
                                // The email added here may be empty; callers pass every entry
                                // through AddAddress, which drops it.
                                emails.Add(info.Email);
                            }
                            break;
                        case SPPrincipalType.User:
                            emails.Add(info.Email);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch(Exception ex)
            {
                PriradorTraceProvider.WriteException(ex);
            }

            return emails;
        }
        
		/// <summary>
        /// Renders emails collection from ldap entry.
        /// Entry can be user or ad group.
        /// Method add every user email to mail Emails collection.
		/// </summary>
		/// <param name="entry"></param>
		/// <param name="emails"></param>
		private static void RetrieveUserEmails(string ldapServer, DirectoryEntry entry, List<string> emails)
		{
            // A user entry adds its "mail" value. A group entry is walked member by member: each
            // DN is resolved and processed in turn, and a failure on one member is traced without
            // stopping the rest.
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            if (emails == null)
			{
				throw new ArgumentNullException("emails");
			}

			if (entry.Properties["objectClass"].Contains("user"))
			{
				string mail = LdapUtility.GetProperty(entry, "mail");

			    AddAddress(emails, mail);
			}
			else if (entry.Properties["objectClass"].Contains("group"))
			{
				if (entry.Properties.Contains("member"))
				{
					foreach (string member in entry.Properties["member"])
					{
						try
						{
						    var userEntry = LdapUtility.GetDirectoryEntryByDN(ldapServer, member);

                            RetrieveUserEmails(ldapServer, userEntry, emails);
						}
						catch (Exception ex)
						{
							PriradorTraceProvider.WriteException(ex);
						}
					}
				}
			}
		}

        /// <summary>
        /// Returns array of emails from recipient configuration
        /// </summary>
        /// <param name="spNotificationConfig"></param>
        /// <returns></returns>
        private static List<string> GetEmailRecipients(SPListItem spNotificationConfig)
        {
            // Builds SMTP recipients from Recipient Type: "6" none, "2" a semicolon list, "5" the
            // author, "3" a contacts list view, "4" a SharePoint group. Any other value gives an
            // empty list. Every address passes AddAddress, so entries are checked for "@" and
            // de-duplicated.
            SPUser spAuthor = null;
            try
            {
                // The author value can arrive as an SPFieldUserValue or as its string form; both
                // are turned into an SPUser, and failures leave it null.
                var obj = spNotificationConfig[SPBuiltInFieldId.Author];
                if (obj is SPFieldUserValue)
                {
                    spAuthor = (obj as SPFieldUserValue).User;
                }
                else if (obj is string)
                {
                    spAuthor = ((SPFieldUserValue)spNotificationConfig.Fields[SPBuiltInFieldId.Author].GetFieldValue((string)obj)).User;
                }
            }
            catch (Exception)
            {
            }

            var returnValue = new List<string>();

            switch (spNotificationConfig["Recipient Type"].ToString())
            {
                case "6": // All Contacts
                    break;

                case "2":
                    {
                        // Static List
                        string staticList = spNotificationConfig["Recipient List"].ToString();
                        // Empty segments are dropped. An entry containing "@" is added directly;
                        // any other entry is treated as an account or group and resolved through
                        // GetReceiverEmally.
                        var strRecievers = staticList.Split(new String[] {";"}, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var receiver in strRecievers)
                        {
                            if (!AddAddress(returnValue, receiver))
                            {
                                var receiverEmails = GetReceiverEmally(spNotificationConfig.ParentList.ParentWeb, receiver);

                                foreach (var email in receiverEmails)
                                {
                                    AddAddress(returnValue, email);
                                }
                            }
                        }
                    }
                    break;

                case "5":
                    {
                        //Author
                        if (!(string.IsNullOrEmpty(spAuthor.Email) || spAuthor.Email.IndexOf("@") < 0))
                        {
                            // The author's email is taken only if it is non-empty and contains
                            // "@".
                            AddAddress(returnValue, spAuthor.Email);
                        }
                    }
                    break;

                case "3":
                    {
                        //Source List
                        string listPath = spNotificationConfig["Recipient List Site Path"].ToString();
                        // The contacts list is opened on its own site, given by "Recipient List
                        // Site Path", and read through the named view.
                        using (SPSite site = new SPSite(listPath))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                string sourceListName = spNotificationConfig["Recipient Source Name"].ToString();
                                SPList spList = web.Lists[sourceListName];

                                string viewName = spNotificationConfig["Recipient Contacts View"].ToString();
                                SPView view = spList.Views[viewName];

                                SPListItemCollection spItems = spList.GetItems(view);

                                foreach (SPListItem item in spItems)
                                {
                                    try
                                    {
                                        // EMail, Email2 and Email3 are each read in a separate
                                        // try, so a list that lacks one of these columns still
                                        // gives the others.
                                        var email = item[SPBuiltInFieldId.EMail];
                                        if (email != null)
                                        {
                                            AddAddress(returnValue, email.ToString());
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    //+ add email2
                                    try
                                    {
                                        var email = item[SPBuiltInFieldId.Email2];
                                        if (email != null)
                                        {
                                            AddAddress(returnValue, email.ToString());
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    //+ add email3
                                    try
                                    {
                                        var email = item[SPBuiltInFieldId.Email3];
                                        if (email != null)
                                        {
                                            AddAddress(returnValue, email.ToString());
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }//
                            }
                        }
                    }//
                    break;

                case "4":
                    {
                        //SP Group

                        using (SPSite site = new SPSite(spNotificationConfig.ParentList.ParentWeb.Url))
                        {
                            // The group is looked up by name among the site groups of the web that
                            // holds the configuration.
                            using (SPWeb web = site.OpenWeb())
                            {
                                string spgroup = spNotificationConfig["Recipient Source Name"].ToString();

                                SPGroup theGroup = web.SiteGroups[spgroup];

                                foreach (SPUser spUser in theGroup.Users)
                                {
                                    AddAddress(returnValue, spUser.Email);
                                }
                            }
                        }
                    }
                    break;
            }

            return returnValue;
        }
        
        /// <summary>
        /// Returns array of emails from recipient configuration
        /// </summary>
        /// <param name="spConfItem"></param>
        /// <returns></returns>
        private static List<string> GetRecipients(SPListItem spConfItem)
        {
            // Builds recipients for non-SMTP channels. Values come from the column named in
            // "Recipient Source Email Column", read from user profiles or from contact items.
            // Nothing is checked for "@" or de-duplicated. Recipient Type "6" falls through to an
            // empty list.
            SPUser spAuthor = null;

            try
            {
                var obj = spConfItem[SPBuiltInFieldId.Author];
                if (obj is SPFieldUserValue)
                {
                    spAuthor = (obj as SPFieldUserValue).User;
                }
                else if (obj is string)
                {
                    spAuthor = ((SPFieldUserValue)spConfItem.Fields[SPBuiltInFieldId.Author].GetFieldValue((string)obj)).User;
                }

            }
            catch (Exception)
            {
            }

            List<string> returnValue = new List<string>();
            string receiver = string.Empty;

            switch (spConfItem["Recipient Type"].ToString())
            {
                case "2":
                    {
                        // Static List
                        string staticList = spConfItem["Recipient List"].ToString();
                        // An entry that is a known user is resolved through
                        // GetUserProfileProperty. If the user lookup throws, the entry is added as
                        // typed, so literal addresses can be listed directly.
                        var strReceivers = staticList.Split(new String[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (var recipient in strReceivers)
                        {
                            try
                            {
                                SPUser spUser = spConfItem.ParentList.ParentWeb.Site.RootWeb.AllUsers[recipient];
                                receiver = GetUserProfileProperty(spUser, spConfItem);
                                if (!string.IsNullOrEmpty(receiver))
                                {
                                    returnValue.Add(receiver);
                                }
                            }
                            catch
                            {
                                returnValue.Add(recipient);
                            }
                        }
                    }
                    break;

                case "5":
                    {
                        //Author
                        receiver = GetUserProfileProperty(spAuthor, spConfItem);
                        // An author with no value in the configured column adds nothing.
                        if (string.IsNullOrEmpty(receiver))
                        {
                            break;
                        }

                        returnValue.Add(receiver);
                    }
                    break;

                case "3":
                    {
                        //Source List
                        string listPath = spConfItem["Recipient List Site Path"].ToString();
                        // Reads the configured column of each item in the named view directly,
                        // without going through user profiles.
                        using (SPSite site = new SPSite(listPath))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                string sourceListName = spConfItem["Recipient Source Name"].ToString();
                                SPList spList = web.Lists[sourceListName];

                                string viewName = spConfItem["Recipient Contacts View"].ToString();
                                SPView view = spList.Views[viewName];
                                string emailColumnName = spConfItem["Recipient Source Email Column"].ToString();

                                SPListItemCollection spItems = spList.GetItems(view);

                                foreach (SPListItem item in spItems)
                                {
                                    if (item[emailColumnName] != null && !string.IsNullOrEmpty(item[emailColumnName].ToString()))
                                    {
                                        returnValue.Add(item[emailColumnName].ToString());
                                    }
                                }
                            }
                        }
                    }//
                    break;

                case "4":
                    {
                        //SP Group

                        using (SPSite site = new SPSite(spConfItem.ParentList.ParentWeb.Url))
                        {
                            // Each group member is resolved through GetUserProfileProperty;
                            // members with no value are skipped.
                            using (SPWeb web = site.OpenWeb())
                            {
                                string spgroup = spConfItem["Recipient Source Name"].ToString();

                                SPGroup theGroup = web.SiteGroups[spgroup];

                                foreach (SPUser spUser in theGroup.Users)
                                {
                                    receiver = GetUserProfileProperty(spUser, spConfItem);
                                    if (!string.IsNullOrEmpty(receiver))
                                    {
                                        returnValue.Add(receiver);
                                    }
                                }
                            }
                        }
                    }
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Reads the configured profile column for a user. On a server where RecHelper.IsMOSS is
        /// true, the installation folder from the registry "Location" value points to the profile
        /// library used by RecHelper.GetUserProfileValue. Otherwise the site's user information
        /// list is queried by login name. If no value is found, the result is empty.
        /// </summary>
        private static string GetUserProfileProperty(SPUser spUser, SPListItem spConfItem)
        {
            string value = string.Empty;

            string recipient = spConfItem["Recipient Source Email Column"] != null ? spConfItem["Recipient Source Email Column"].ToString() : string.Empty;

            if (RecHelper.IsMOSS(spConfItem.ParentList.ParentWeb.Site))
            {
                // Search Microsoft.Office.Server.dll @ GAC
                string regPath = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0"; //v5.0.4
                string basePath = string.Empty;

                try
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath);
                    if (key != null)
                    {
                        // GetValue returns null when "Location" is absent; ToString then throws,
                        // the error is swallowed, and basePath stays empty, so no lookup is made.
                        basePath = key.GetValue("Location").ToString();
                    }
                }
                catch { }

                if (!string.IsNullOrEmpty(basePath))
                {
                    // A trailing backslash is added so the relative library path joins correctly.
                    if (!basePath.EndsWith("\\"))
                        basePath += @"\";


                    value = RecHelper.GetUserProfileValue(basePath + @"ISAPI\Microsoft.Office.Server.dll", spConfItem.ParentList.ParentWeb.Site.Url, spUser.LoginName, recipient);
                }
            }
            else
            {
                SPList usersList = spConfItem.ParentList.ParentWeb.Site.RootWeb.SiteUserInfoList;

                SPQuery query = new SPQuery();
                // The login name is escaped so that characters like & or < cannot break the CAML
                // query.
                query.Query = "<Where><Eq><FieldRef Name='Name' /><Value Type='Text' >" + System.Security.SecurityElement.Escape(spUser.LoginName) + "</Value></Eq></Where>";

                SPListItemCollection spItems = usersList.GetItems(query);

                // Only the first matching user row is used, and its formatted value must be
                // non-empty.
                if (spItems.Count > 0 && !string.IsNullOrEmpty(spItems[0].GetFormattedValue(recipient)))
                {
                    value = spItems[0].GetFormattedValue(recipient);
                }
            }

            return value;
        }
        #endregion send email

        #region Format HTML

        /// <summary>
        /// Returns the email body text
        /// </summary>
        /// <param name="value">Message text</param>
        private static string GetMessageText(string value)
        {
            // Returns the text unchanged; SendSmtpMessage passes every body through here before
            // sending.
            return value;
        }

        #endregion Format HTML
    }
}
