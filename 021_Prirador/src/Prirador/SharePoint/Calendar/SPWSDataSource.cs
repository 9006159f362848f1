/*
 * Reads calendar events from a SharePoint list through the Lists.asmx SOAP service, and supplies
 * the choices a settings screen needs to set that source up. GetCalendarEvents gets a client from
 * CreateListsClient and CreateHttpBinding, builds a CAML query from the configured date fields and
 * range, and turns each returned z:row into a CalendarEvent whose extension carries a time string,
 * a minimum-length flag and a serialized tooltip. GetListDictionary, GetTooltipFieldOptions,
 * GetDateFieldOptions and GetListViews call the same service; the list keys built by
 * GetListDictionary, "id^#^template", are the form that SPListId and the listId parameters are
 * split back into. The field option keys are JSON objects of the same shape GetCalendarEvents
 * reads from ListStartDateField, ListEndDateField, ListDisplayField and each ListToolTipField
 * entry. Failures are logged and turn into empty arrays or null dictionaries rather than thrown
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;
using System.Web;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.IO;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Principal;
using Prirador.SharePoint.MiniCalendar.Services.Lists;
using System.ServiceModel;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.Calendar
{
	internal class SPWSDataSource
	{
		/// <summary>
		/// Returns the events whose configured dates fall in or overlap the range from start to
		/// end. It returns an empty array when the SPListId setting is malformed. When the service
		/// call or row parsing fails, it returns only the rows converted so far. The timeZone
		/// argument is passed only to Utilities.FormatTimeRange for same-day timed events.
		/// </summary>
		internal static CalendarEvent[] GetCalendarEvents(DataSourceSetting setting, DateTime start, DateTime end, string timeZone)
		{
			List<CalendarEvent> calendarEvents = new List<CalendarEvent>();
			// The caller's SPSecurity setting is saved so it can be put back before returning;
			// with it switched off, an access-denied error surfaces as an exception that the catch
			// blocks below log.
			bool currentSecuritySetting = SPSecurity.CatchAccessDeniedException;
			SPSecurity.CatchAccessDeniedException = false;
			try
			{
				// Connection and security
				ListsSoapClient spDirService = CreateListsClient(setting.DataSourceParams["SPWSSiteUrl"], Boolean.Parse(setting.DataSourceParams["SPWSTrustedConnection"]), setting.DataSourceParams["SPWSLogin"], setting.DataSourceParams["SPWSPassword"], setting.DataSourceParams["SPWSAuthenticationType"]);

				// A missing, empty or "0" view id leaves viewId null, so GetListItems gets no view
				// name.
				string viewId = null;
				if (setting.DataSourceParams.ContainsKey("SPListViewId") && !String.IsNullOrEmpty(setting.DataSourceParams["SPListViewId"]) && setting.DataSourceParams["SPListViewId"] != "0")
				{
					viewId = setting.DataSourceParams["SPListViewId"];
				}

				string listId = string.Empty;
				int sPListTemplateId = 0;
				// SPListId has the "id^#^template" form built by GetListDictionary; any other
				// number of parts leaves listId empty, and nothing is queried.
				string[] idComponents = setting.DataSourceParams["SPListId"].Split(new string[] { "^#^" }, StringSplitOptions.RemoveEmptyEntries);
				if (idComponents != null && idComponents.Length == 2)
				{
					listId = idComponents[0];
					sPListTemplateId = Int32.Parse(idComponents[1]);
				}

				if (!string.IsNullOrEmpty(listId) && sPListTemplateId > 0)
				{
					// The names of the display, start, end and tooltip fields, in that order; the
					// Events branch below adds two more before the request is sent.
					List<string> fields = GetRequiredFieldNames(setting);
					XElement query = new XElement("Query");
					XElement queryOptions = null;
					JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();

					// ListStartDateField is read with the indexer, so it must exist even though
					// GetRequiredFieldNames treats it as optional; a JSON object without "Name"
					// leaves the start field empty.
					Dictionary<string, string> jsonField = jsonSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListStartDateField"]);
					string itemStartDateField = string.Empty;
					if (jsonField.ContainsKey("Name"))
					{
						itemStartDateField = jsonField["Name"];
					}

					string itemEndDateField = string.Empty;

					// Lists not created from the Events template get a plain range filter; Events
					// lists also get recurrence expansion.
					if (sPListTemplateId != (int)SPListTemplateType.Events)
					{
						#region EventList
						//Regular list
						if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]))
						{
							jsonField.Clear();
							jsonField = jsonSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListEndDateField"]);
							if (jsonField.ContainsKey("Name"))
							{
								itemEndDateField = jsonField["Name"];
							}
							// With an end field the filter is an overlap test: the item starts on
							// or before the range end and ends on or after the range start. Both
							// bounds go out as UTC in the sortable "s" pattern,
							// yyyy-MM-ddTHH:mm:ss.
							query = XElement.Parse(string.Format(@"<Query><Where><And><Leq>
						<FieldRef Name='{2}' />
						<Value Type='DateTime'>{1}</Value>
					 </Leq>
					 <Geq>
						<FieldRef Name='{3}' />
						<Value Type='DateTime'>{0}</Value>
					 </Geq></And></Where></Query>",
								 start.ToUniversalTime().ToString("s"),
								 end.ToUniversalTime().ToString("s"),
								 SecurityElement.Escape(itemStartDateField), SecurityElement.Escape(itemEndDateField)));
						}
						else
						{
							// Without an end field the same start field is used on both sides, so
							// only items whose start lies inside the range, bounds included, are
							// returned.
							query = XElement.Parse(string.Format(@"<Query><Where><And><Leq>
						<FieldRef Name='{2}' />
						<Value Type='DateTime'>{1}</Value>
					 </Leq>
					 <Geq>
						<FieldRef Name='{2}' />
						<Value Type='DateTime'>{0}</Value>
					 </Geq></And></Where></Query>",
							 start.ToUniversalTime().ToString("s"),
							 end.ToUniversalTime().ToString("s"),
							 SecurityElement.Escape(itemStartDateField)));
						}
						// The view fields are the only columns requested, RecursiveAll reaches
						// items in subfolders, and DateInUtc FALSE asks for row dates in the
						// server's local time.
						queryOptions = new XElement("QueryOptions",
							 XElement.Parse("<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns>"),
							 XElement.Parse("<DateInUtc>FALSE</DateInUtc>"),
							 XElement.Parse("<ViewAttributes Scope='RecursiveAll' ModerationType='Moderator' />"));
						#endregion
					}
					else
					{
						//EventList Recurrence
						#region EventList Recurrence
						if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]))
						{
							jsonField.Clear();
							jsonField = jsonSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListEndDateField"]);
							if (jsonField.ContainsKey("Name"))
							{
								itemEndDateField = jsonField["Name"];
							}
							// DateRangesOverlap on EventDate, EndDate and RecurrenceID with a Year
							// value, together with ExpandRecurrence and CalendarDate below, has
							// the server return recurring events as separate occurrences in the
							// year around CalendarDate. The inner And then narrows those
							// occurrences to the requested range, as in the regular-list branch.
							query = XElement.Parse(string.Format(@"<Query><Where>
                            <And>
                            <DateRangesOverlap>
                                <FieldRef Name='EventDate' />
                                <FieldRef Name='EndDate' />
                                <FieldRef Name='RecurrenceID' />
                            <Value Type='DateTime'><Year/></Value>
                            </DateRangesOverlap>
                            <And>
                            <Leq>
						        <FieldRef Name='{2}' />
						        <Value Type='DateTime'>{1}</Value>
					        </Leq>
					        <Geq>
						        <FieldRef Name='{3}' />
						        <Value Type='DateTime'>{0}</Value>
					        </Geq>
                            </And></And></Where></Query>",
								 start.ToUniversalTime().ToString("s"),
								 end.ToUniversalTime().ToString("s"),
								 SecurityElement.Escape(itemStartDateField), SecurityElement.Escape(itemEndDateField)));
						}
						else
						{
							query = XElement.Parse(string.Format(@"<Query><Where>
                            <And>
                            <DateRangesOverlap>
                                <FieldRef Name='EventDate' />
                                <FieldRef Name='EndDate' />
                                <FieldRef Name='RecurrenceID' />
                                <Value Type='DateTime'><Year/></Value>
                            </DateRangesOverlap>
                            <And>
                            <Leq>
						        <FieldRef Name='{2}' />
						        <Value Type='DateTime'>{1}</Value>
					        </Leq>
					        <Geq>
						        <FieldRef Name='{2}' />
						        <Value Type='DateTime'>{0}</Value>
					        </Geq></And></And></Where></Query>",
							 start.ToUniversalTime().ToString("s"),
							 end.ToUniversalTime().ToString("s"),
							 SecurityElement.Escape(itemStartDateField)));
						}
						// CalendarDate is the range start, which sets the year the Year value in
						// DateRangesOverlap refers to.
						queryOptions = new XElement("QueryOptions",
							 XElement.Parse("<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns>"),
							 XElement.Parse("<DateInUtc>FALSE</DateInUtc>"),
							 XElement.Parse("<ViewAttributes Scope='RecursiveAll' ModerationType='Moderator' />"),
							 XElement.Parse("<ExpandRecurrence>TRUE</ExpandRecurrence>"),
							 XElement.Parse("<CalendarDate>" + start.ToUniversalTime().ToString("s") + "</CalendarDate>"));

						// Recurrence columns are requested only for Events lists.
						fields.Add("RecurrenceID");
						fields.Add("fRecurrence");
						#endregion
					}

					// A row limit of Int32.MaxValue asks for every matching item in a single call.
					XElement listItems = spDirService.GetListItems(listId,
										viewId, 
											query,
												new XElement("ViewFields", BuildViewFields(fields)),
													Int32.MaxValue.ToString(), queryOptions, null);

					if (listItems != null)
					{
						// Rows come back as z:row elements in the rowset namespaces registered
						// here; each column is an attribute named "ows_" plus the internal field
						// name.
						XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
						ns.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
						ns.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
						ns.AddNamespace("z", "#RowsetSchema");

						string titleField = string.Empty;
						jsonField.Clear();
						// ListDisplayField is also read with the indexer and must be present;
						// without a "Name" key the title lookup uses the attribute "ows_".
						jsonField = jsonSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListDisplayField"]);
						if (jsonField.ContainsKey("Name"))
						{
							titleField = jsonField["Name"];
						}
						// An exception on any row ends the loop, but events already added are kept
						// and returned.
						try
						{
							foreach (XElement item in listItems.XPathSelectElements("//z:row", ns))
							{
								CalendarEvent evt = new CalendarEvent();
								evt.Uid = XmlAttributeReader.GetAttributeValue(item, String.Format("ows_{0}", "ID"));
								evt.Title = XmlAttributeReader.GetAttributeValue(item, String.Format("ows_{0}", titleField));

								// A missing end field makes itEnd equal itStart, so the event has
								// zero length and is flagged as minimum length below.
								DateTime itStart = XmlAttributeReader.GetAttributeDate(item, String.Format("ows_{0}", itemStartDateField));
								DateTime itEnd = itStart;
								// Dates use a dot-separated, unpadded pattern: 9:05:00 on the 3rd
								// of July gives the year followed by ".7.3.9.5.0".
								evt.StartDate = itStart.ToString("yyyy.M.d.H.m.s");
								if (!String.IsNullOrEmpty(itemEndDateField))
								{
									itEnd = XmlAttributeReader.GetAttributeDate(item, String.Format("ows_{0}", itemEndDateField));
									evt.EndDate = itEnd.ToString("yyyy.M.d.H.m.s");
								}
								else
								{
									evt.EndDate = evt.StartDate;
								}
								evt.IsAllDay = XmlAttributeReader.GetAttributeBoolOrDefault(item, String.Format("ows_{0}", "fAllDayEvent"), false);
								string eventTime = string.Empty;

								bool showZeroesOnMultiday = false;
								if (setting.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
								{
									showZeroesOnMultiday = Boolean.Parse(setting.DataSourceParams["ShowZeroesOnMultiday"]);
								}
								bool showTimeString = false;
								if (setting.DataSourceParams.ContainsKey("ShowTimeString"))
								{
									showTimeString = Boolean.Parse(setting.DataSourceParams["ShowTimeString"]);
								}
								// All-day events get an empty time string. Timed events starting
								// and ending on the same date get the formatted range. Other timed
								// events get the start time only.
								if (showTimeString)
								{
									if (!evt.IsAllDay && itStart.Date == itEnd.Date)
									{
										eventTime = Utilities.FormatTimeRange(itStart, itEnd, showZeroesOnMultiday, timeZone);
									}
									else if (!evt.IsAllDay)
									{
										//Show Start Time only
										eventTime += System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 
											? itStart.ToString("h:mm t", System.Globalization.CultureInfo.CurrentCulture)
											: itStart.ToString("t", System.Globalization.CultureInfo.CurrentCulture);

										eventTime = eventTime.Replace(" ", "");
										eventTime = eventTime.Replace("A", "");
										eventTime = eventTime.ToLower();
									}
								}

								// Each event gets its own extension built from the data source
								// setting, so keys added here do not leak between rows.
								DataSourceSetting extension = DataSourceHelper.CreateCalendarItemExtension(setting);
								extension.DataSourceParams.Add("TimeString", eventTime);

								// Length in whole minutes, seconds dropped: 10:00 to 10:45 gives
								// 45, and one day two hours gives 1440 + 120 = 1560.
								int eventLength = (itEnd - itStart).Days * 24 * 60 + (itEnd - itStart).Hours * 60 + (itEnd - itStart).Minutes;
								int minLength = 30;
								if (extension.DataSourceParams.ContainsKey("MultiDayInterval"))
								{
									// MultiDayInterval divides an hour with integer division: 2
									// gives 30 minutes and 4 gives 15; without the key the
									// threshold stays 30.
									int min = Int32.Parse(extension.DataSourceParams["MultiDayInterval"]);
									minLength = 60 / min;
								}
								// Events no longer than the threshold are marked short. When their
								// time string holds a range, the end part is replaced by the
								// title, so "9:00 - 9:15" becomes "9:00 - " followed by the title.
								if (eventLength <= minLength)
								{
									extension.DataSourceParams.Add("ItemLengthIsMin", "1");
									if (eventTime.IndexOf(" - ") >= 0)
									{
										eventTime = eventTime.Substring(0, eventTime.IndexOf(" - "));
										eventTime = eventTime + " - " + evt.Title;
										extension.DataSourceParams["TimeString"] = eventTime;
									}
								}
								else
								{
									extension.DataSourceParams.Add("ItemLengthIsMin", "0");
								}

								if (!extension.DataSourceParams.ContainsKey("Notmove"))
								{
									extension.DataSourceParams.Add("Notmove", "1");
								}

								#region Prepare Tooltip

								string sTooltipField = string.Empty;
								List<TooltipItemClass> tooltipItems = new List<TooltipItemClass>();

								List<string> sTooltipItems = new List<string>();
								List<string> tooltipContent = new List<string>();
								if (setting.DataSourceParams.ContainsKey("ListToolTipField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListToolTipField"]))
								{
									// ListToolTipField holds one JSON object per tooltip field,
									// joined with ";". Each object is expected to carry the
									// DisplayName, Type, Name and Percentage keys written by
									// GetTooltipFieldOptions. A missing key throws in the indexer
									// and ends the row loop.
									string[] prop = setting.DataSourceParams["ListToolTipField"].Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
									sTooltipItems.AddRange(prop);
								}

								if (sTooltipItems.Count > 0)
								{
									for (int i = 0; i < sTooltipItems.Count; i++)
									{
										jsonField.Clear();
										jsonField = jsonSerializer.Deserialize<Dictionary<string, string>>(sTooltipItems[i]);
										TooltipItemClass tItem = new TooltipItemClass();
										tItem.IsAttachment = false;
										tItem.IsPicture = false;
										tItem.Name = jsonField["DisplayName"];

										//calculated column value holds parts delimited by ;#, the second part is the displayed value
										if (jsonField["Type"] == "Calculated")
										{
											string fieldValue = XmlAttributeReader.GetAttributeValue(item, String.Format("ows_{0}", jsonField["Name"]));
											string[] splitter = fieldValue.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
											if (splitter != null && splitter.Length > 1)
											{
												if (!string.IsNullOrEmpty(jsonField["Percentage"]) && jsonField["Percentage"].ToLower() == "true")
												{
													double dPerc = -1;
													if (Double.TryParse(splitter[1], out dPerc))
													{
														tItem.Value = (Math.Round(dPerc, 2) * 100).ToString() + " %";
													}
													else
													{
														tItem.Value = splitter[1];
													}
												}
												else
												{
													tItem.Value = splitter[1];
												}
											}
											else
											{
												// A value without a ";#" separator is shown as it
												// came.
												tItem.Value = fieldValue;
											}
										}
										else if (jsonField["Type"] == "User")
										{
											// A user value arrives as id and name joined by ";#",
											// and only the name part is shown.
											string fieldValue = XmlAttributeReader.GetAttributeValue(item, String.Format("ows_{0}", jsonField["Name"]));
											string[] splitter = fieldValue.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
											if (splitter != null && splitter.Length > 1)
											{
												tItem.Value = splitter[1];
											}
											else
											{
												tItem.Value = fieldValue;
											}
										}
										else if (!string.IsNullOrEmpty(jsonField["Percentage"]) && jsonField["Percentage"].ToLower() == "true")
										{
											double dPerc = -1;
											if (Double.TryParse(XmlAttributeReader.GetAttributeValue(item, String.Format("ows_{0}", jsonField["Name"])), out dPerc))
											{
												tItem.Value = (Math.Round(dPerc, 2) * 100).ToString() + " %";
											}
											else
											{
												tItem.Value = XmlAttributeReader.GetAttributeValue(item, String.Format("ows_{0}", jsonField["Name"]));
											}
										}
										else
										{
											tItem.Value = XmlAttributeReader.GetAttributeValue(item, String.Format("ows_{0}", jsonField["Name"]));
										}

										tooltipItems.Add(tItem);
									}
									// The tooltip is a JSON array of TooltipItemClass objects, in
									// configuration order; it stays an empty string when no
									// tooltip fields are configured.
									sTooltipField = jsonSerializer.Serialize(tooltipItems.ToArray());
								}
								extension.DataSourceParams.Add("TooltipField", sTooltipField);
								evt.Extensions = extension;
								#endregion

								calendarEvents.Add(evt);
							}
						}
						catch (Exception ex)
						{
							Logger.LogError(ex.ToString());
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(ex.ToString());
			}

			// Restores the caller's setting. Both catch blocks swallow the exception, so this line
			// is also reached after a logged failure.
			SPSecurity.CatchAccessDeniedException = currentSecuritySetting;
			return calendarEvents.ToArray();
		}

		/// <summary>
		/// Maps "id^#^ServerTemplate" keys to list titles for every visible list in the site. On
		/// failure it logs the exception and sets error to its message. It returns null when the
		/// call fails before any list is read, or a partly filled dictionary if a later list
		/// throws, for example on a duplicate key.
		/// </summary>
		internal static Dictionary<string, string> GetListDictionary(string siteUrl, bool trustedConnection, string user, string password, string authenticationType, out string error)
		{
			Dictionary<string, string> ctList = null;
			error = string.Empty;
			try
			{
				XElement resultElem = CreateListsClient(siteUrl, trustedConnection, user, password, authenticationType).GetListCollection();

				if (resultElem != null)
				{
					ctList = new Dictionary<string, string>();
					XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
					ns.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");

					foreach (XElement list in resultElem.XPathSelectElements("//s:List", ns))
					{
						// A list without a Hidden attribute defaults to hidden and is left out.
						if (!XmlAttributeReader.GetAttributeBoolOrDefault(list, "Hidden", true))
						{
							ctList.Add(String.Format("{0}^#^{1}", XmlAttributeReader.GetAttributeValue(list, "ID"), XmlAttributeReader.GetAttributeValue(list, "ServerTemplate")), XmlAttributeReader.GetAttributeValue(list, "Title"));
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogError("SPWSDataSource: I. " + ex.ToString());
				error = ex.Message;
			}
			return ctList;
		}

		/// <summary>
		/// Returns the list's visible fields of the supported types, each keyed by a JSON object
		/// with ID, Name, DisplayName, Type, Format, ResultType and Percentage and valued by
		/// display name. These are the keys the tooltip code in GetCalendarEvents reads. Only the
		/// id part of listId is sent; error is left empty, and a failure shows only as a log entry
		/// and a null or partial result.
		/// </summary>
		internal static Dictionary<string, string> GetTooltipFieldOptions(string siteUrl, string listId, bool trustedConnection, string user, string password, string authenticationType, out string error)
		{
			Dictionary<string, string> ctFields = null;
			error = string.Empty;
			try
			{
				ListsSoapClient client = CreateListsClient(siteUrl, trustedConnection, user, password, authenticationType);

				string[] listIdParts = listId.Split(new string[] { "^#^" }, StringSplitOptions.RemoveEmptyEntries);
				if (listIdParts != null && listIdParts.Length == 2)
				{
					XElement ctResult = client.GetListAndView(listIdParts[0], string.Empty);

					if (ctResult != null)
					{
						ctFields = new Dictionary<string, string>();
						XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
						ns.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
						foreach (XElement item in ctResult.XPathSelectElements("//s:Field", ns))
						{
							// Here a field without a Hidden attribute defaults to visible, unlike
							// lists in GetListDictionary.
							if (!XmlAttributeReader.GetAttributeBoolOrDefault(item, "Hidden", false))
							{
								string ItemType = string.Empty;
								ItemType = XmlAttributeReader.GetAttributeValue(item, "Type");
								bool IsSupportedType = false;
								if (ItemType == "Counter" || ItemType == "DateTime" || ItemType == "Text" || ItemType == "URL" || ItemType == "User" || ItemType == "Note" || ItemType == "AllDayEvent" || ItemType == "Calculated" || ItemType == "Number" || ItemType == "MultiChoice" || ItemType == "Choice" || ItemType == "Lookup" || ItemType == "File" || ItemType == "Currency")
								{
									IsSupportedType = true;
								}
								// Fields lacking a Name or DisplayName are skipped even when their
								// type is supported.
								if (!String.IsNullOrEmpty(XmlAttributeReader.GetAttributeValue(item, "Name")) && !String.IsNullOrEmpty(XmlAttributeReader.GetAttributeValue(item, "DisplayName")) && IsSupportedType)
								{
									Dictionary<string, string> itm = new Dictionary<string, string>();

									itm.Add("ID", XmlAttributeReader.GetAttributeValue(item, "ID"));
									itm.Add("Name", XmlAttributeReader.GetAttributeValue(item, "Name"));
									itm.Add("DisplayName", XmlAttributeReader.GetAttributeValue(item, "DisplayName"));
									itm.Add("Type", XmlAttributeReader.GetAttributeValue(item, "Type"));
									itm.Add("Format", XmlAttributeReader.GetAttributeValue(item, "Format"));
									itm.Add("ResultType", XmlAttributeReader.GetAttributeValue(item, "ResultType"));
									itm.Add("Percentage", XmlAttributeReader.GetAttributeValue(item, "Percentage"));

									JavaScriptSerializer serializer = new JavaScriptSerializer();
									string key = serializer.Serialize(itm);
									ctFields.Add(key, XmlAttributeReader.GetAttributeValue(item, "DisplayName"));
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogError("SPWSDataSource: II. " + ex.ToString());
			}
			return ctFields;
		}

		/// <summary>
		/// Works like GetTooltipFieldOptions but offers only DateTime fields and calculated fields
		/// whose ResultType is DateTime, and leaves Percentage out of the JSON key. These are the
		/// fields the start and end date settings can point to.
		/// </summary>
		internal static Dictionary<string, string> GetDateFieldOptions(string siteUrl, string listId, bool trustedConnection, string user, string password, string authenticationType, out string error)
		{
			Dictionary<string, string> ctFields = null;
			error = string.Empty;
			try
			{
				ListsSoapClient client = CreateListsClient(siteUrl, trustedConnection, user, password, authenticationType);

				string[] listIdParts = listId.Split(new string[] { "^#^" }, StringSplitOptions.RemoveEmptyEntries);
				if (listIdParts != null && listIdParts.Length == 2)
				{
					XElement ctResult = client.GetListAndView(listIdParts[0], string.Empty);

					if (ctResult != null)
					{
						ctFields = new Dictionary<string, string>();
						XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
						ns.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
						foreach (XElement item in ctResult.XPathSelectElements("//s:Field", ns))
						{
							if (!XmlAttributeReader.GetAttributeBoolOrDefault(item, "Hidden", false))
							{
								string ItemType = string.Empty;
								ItemType = XmlAttributeReader.GetAttributeValue(item, "Type");
								string itemResultsType = XmlAttributeReader.GetAttributeValue(item, "ResultType");
								bool IsSupportedType = false;
								if (ItemType == "DateTime" || (ItemType == "Calculated" && itemResultsType == "DateTime"))
								{
									IsSupportedType = true;
								}
								if (!String.IsNullOrEmpty(XmlAttributeReader.GetAttributeValue(item, "Name")) && !String.IsNullOrEmpty(XmlAttributeReader.GetAttributeValue(item, "DisplayName")) && IsSupportedType)
								{
									Dictionary<string, string> itm = new Dictionary<string, string>();

									itm.Add("ID", XmlAttributeReader.GetAttributeValue(item, "ID"));
									itm.Add("Name", XmlAttributeReader.GetAttributeValue(item, "Name"));
									itm.Add("DisplayName", XmlAttributeReader.GetAttributeValue(item, "DisplayName"));
									itm.Add("Type", XmlAttributeReader.GetAttributeValue(item, "Type"));
									itm.Add("Format", XmlAttributeReader.GetAttributeValue(item, "Format"));
									itm.Add("ResultType", XmlAttributeReader.GetAttributeValue(item, "ResultType"));

									JavaScriptSerializer serializer = new JavaScriptSerializer();
									string key = serializer.Serialize(itm);
									ctFields.Add(key, XmlAttributeReader.GetAttributeValue(item, "DisplayName"));
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogError("SPWSDataSource: III. " + ex.ToString());
			}
			return ctFields;
		}

		/// <summary>
		/// Maps each view's Name to its DisplayName for the list given in "id^#^template" form. It
		/// returns null when the list cannot be read, and error is left empty on failure.
		/// </summary>
		internal static Dictionary<string, string> GetListViews(string siteUrl, string listId, bool trustedConnection, string user, string password, string authenticationType, out string error)
		{
			Dictionary<string, string> ctViews = null;
			error = string.Empty;
			try
			{
				ListsSoapClient client = CreateListsClient(siteUrl, trustedConnection, user, password, authenticationType);

				string[] listIdParts = listId.Split(new string[] { "^#^" }, StringSplitOptions.RemoveEmptyEntries);
				if (listIdParts != null && listIdParts.Length == 2)
				{
					XElement ctResult = client.GetListAndView(listIdParts[0], string.Empty);

					if (ctResult != null)
					{
						ctViews = new Dictionary<string, string>();
						XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
						ns.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
						foreach (XElement view in ctResult.XPathSelectElements("//s:View", ns))
						{
							if (!String.IsNullOrEmpty(XmlAttributeReader.GetAttributeValue(view, "Name")) && !String.IsNullOrEmpty(XmlAttributeReader.GetAttributeValue(view, "DisplayName")))
							{
								ctViews.Add(XmlAttributeReader.GetAttributeValue(view, "Name"), XmlAttributeReader.GetAttributeValue(view, "DisplayName"));
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogError("SPWSDataSource: IV. " + ex.ToString());
			}
			if (ctViews == null)
			{
				return null;
			}
			// Entries are ordered by display name before being copied into the returned
			// dictionary.
			return ctViews.OrderBy(a => a.Value).ToDictionary(a => a.Key, a => a.Value);
		}

		/// <summary>
		/// A case-insensitive "https" prefix counts as secure; null or empty counts as not secure.
		/// </summary>
		internal static bool IsSecureUrl(string webUri)
		{
			if (string.IsNullOrEmpty(webUri))
			{
				return false;
			}

			return webUri.StartsWith("https", StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// siteUrl is the web's base address; "/_vti_bin/Lists.asmx" is appended as is, so a
		/// trailing slash produces a doubled slash in the endpoint. Trusted connections send the
		/// current process or impersonated identity's default credentials; otherwise the given user
		/// name and password are sent. Impersonation level lets the service act as that identity.
		/// </summary>
		internal static ListsSoapClient CreateListsClient(string siteUrl, bool trustedConnection, string user, string password, string authenticationType)
		{
			BasicHttpBinding webServicesBinding = CreateHttpBinding(authenticationType);

			if (IsSecureUrl(siteUrl))
			{
				// For https the mode changes from TransportCredentialOnly to Transport, and the
				// credential type chosen in CreateHttpBinding is kept.
				webServicesBinding.Security.Mode = BasicHttpSecurityMode.Transport;
			}

			EndpointAddress endpointAddress = new EndpointAddress(siteUrl + "/_vti_bin/Lists.asmx");
			ListsSoapClient client = new ListsSoapClient(webServicesBinding, endpointAddress);

			if (trustedConnection)
			{
				if (CredentialCache.DefaultNetworkCredentials != null)
				{
					client.ClientCredentials.Windows.ClientCredential = CredentialCache.DefaultNetworkCredentials;
				}
				else
				{
					client.ClientCredentials.Windows.ClientCredential = new NetworkCredential();
				}
			}
			else
			{
				client.ClientCredentials.Windows.ClientCredential = new NetworkCredential(user, password);
			}
			client.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;

			return client;
		}

		/// <summary>
		/// Plain http uses TransportCredentialOnly, so credentials go over HTTP authentication
		/// without TLS. "Kerberos" maps to the Windows (Negotiate) credential type, and any other
		/// value, null included, falls back to NTLM.
		/// </summary>
		internal static BasicHttpBinding CreateHttpBinding(string authenticationType)
		{
			BasicHttpBinding webServicesBinding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);
			switch (authenticationType)
			{
				case "Ntlm":
					webServicesBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Ntlm;
					break;
				case "Kerberos":
					webServicesBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Windows;
					break;
				case "Basic":
					webServicesBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
					break;
				default:
					webServicesBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Ntlm;
					break;
			}

			// Reader quotas and message size are raised far above the defaults so that large
			// GetListItems responses are not rejected.
			webServicesBinding.ReaderQuotas.MaxStringContentLength = 999999999;
			webServicesBinding.ReaderQuotas.MaxNameTableCharCount = 999999999;
			webServicesBinding.ReaderQuotas.MaxDepth = 999999999;
			webServicesBinding.ReaderQuotas.MaxBytesPerRead = 999999999;
			webServicesBinding.ReaderQuotas.MaxArrayLength = 999999999;
			webServicesBinding.MaxReceivedMessageSize = 0x3b9ac9ff;

			return webServicesBinding;
		}

		/// <summary>
		/// Builds one FieldRef per name, escaping it for XML, in list order and keeping duplicates;
		/// a null list yields an empty array, not null.
		/// </summary>
		internal static XElement[] BuildViewFields(List<string> fields)
		{
			if (fields == null) { return new XElement[0]; }

			List<XElement> viewFields = new List<XElement>();

			foreach (string field in fields)
			{
				viewFields.Add(XElement.Parse(String.Format("<FieldRef Name='{0}' Nullable='TRUE' />", SecurityElement.Escape(field))));
			}

			return viewFields.ToArray();
		}

		/// <summary>
		/// Collects the internal names of the display, start and end date fields and of every
		/// tooltip field, in that order. Settings that are absent or empty, and JSON objects
		/// without "Name", are skipped. A name used in more than one setting appears more than
		/// once.
		/// </summary>
		internal static List<string> GetRequiredFieldNames(DataSourceSetting setting)
		{
			Dictionary<string, string> jsonField = new Dictionary<string, string>();
			JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();

			List<string> fields = new List<string>();
			if (setting.DataSourceParams.ContainsKey("ListDisplayField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListDisplayField"]))
			{
				jsonField = jsonSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListDisplayField"]);
				if (jsonField.ContainsKey("Name"))
				{
					fields.Add(jsonField["Name"]);
				}
			}

			if (setting.DataSourceParams.ContainsKey("ListStartDateField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListStartDateField"]))
			{
				jsonField.Clear();
				jsonField = jsonSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListStartDateField"]);
				if (jsonField.ContainsKey("Name"))
				{
					fields.Add(jsonField["Name"]);
				}
			}

			if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]))
			{
				jsonField.Clear();
				jsonField = jsonSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListEndDateField"]);
				if (jsonField.ContainsKey("Name"))
				{
					fields.Add(jsonField["Name"]);
				}
			}

			if (setting.DataSourceParams.ContainsKey("ListToolTipField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListToolTipField"]))
			{
				string[] properties = setting.DataSourceParams["ListToolTipField"].Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string prop in properties)
				{
					jsonField.Clear();
					jsonField = jsonSerializer.Deserialize<Dictionary<string, string>>(prop);
					if (jsonField.ContainsKey("Name"))
					{
						fields.Add(jsonField["Name"]);
					}
				}
			}
			return fields;
		}
	}
}
