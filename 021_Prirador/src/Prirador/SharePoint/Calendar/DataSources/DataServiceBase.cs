/*
 * Serves a calendar's web-service calls by fanning each request out to the configured event
 * sources. The source list comes from Converter.ParseDataSourceConfig, and each call dispatches on
 * a DataSourceSetting's DataSourceType string to the matching helper class. Loading gathers events
 * from every enabled, visible source into one array, converting each one through the subclass's
 * CreateDataSourceItem. Create, update and delete act only on the source whose ID the caller
 * names. Which sources a user has hidden is kept as a JSON list of source GUIDs in a cookie named
 * from the client config's StorageId and the SharePoint user ID; the three visibility web methods
 * write that list and loading reads it. A static constructor hooks a certificate check into
 * ServicePointManager, and loading first refreshes a license marker kept in session and request
 * items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
#region Using directives
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebPartPages;
using System.Security.Cryptography.X509Certificates;
using System.Net;

#endregion

namespace Prirador.SharePoint.Calendar.DataSources
{
	/// <summary>
	/// Subclasses supply only CreateDataSourceItem. The T given to LoadItemsInternal must be the
	/// type that method returns, because every loaded event is cast to T.
	/// </summary>
	public abstract class DataServiceBase : WebService
	{

		/// <summary>
		/// Builds one client-facing item from a loaded event; source receives
		/// dataSource.ID.ToString() of the setting that produced the event.
		/// </summary>
		protected abstract object CreateDataSourceItem(CalendarEvent item, string source);
        /// <summary>
        /// Accepts a server certificate only when SslPolicyErrors is None; any other value is
        /// traced with the error flags and rejected.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }
            Trace.WriteLine("Warning, untrusted certificate: " + sslPolicyErrors);
            return false;
        }
        static DataServiceBase()
        {
            // Runs once per AppDomain, before the type is first used. Delegate.Combine appends
            // this check to any callback already installed; if none is installed, the result is
            // just this check. Invoking a multicast delegate that returns a value yields the last
            // delegate's result, so this check decides the outcome for connections validated
            // through ServicePointManager in the process.
            ServicePointManager.ServerCertificateValidationCallback = (System.Net.Security.RemoteCertificateValidationCallback) Delegate.Combine(ServicePointManager.ServerCertificateValidationCallback, new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate));
        }

        /// <summary>
        /// Dates arrive as dotted year.month.day strings. The start becomes that day at 00:00:00
        /// and the end becomes its day at 23:59:59, so equal strings span one whole day. The result
        /// merges the events of all sources in configuration order.
        /// </summary>
        protected virtual T[] LoadItemsInternal<T>(
				string startDate,
				string endDate,
				object calendarExtension)
		{
		    var spContext = SPContext.Current;
		    var eventsList = new List<T>();

			// These defaults stay when splitting or parsing throws, and the exception is
			// swallowed. The start is assigned first, so a good start with a bad end string gives
			// the parsed start with an end of now plus one minute.
			DateTime dtStartDate = DateTime.Now;
			DateTime dtEndDate = DateTime.Now.AddMinutes(1);
			try
			{

				string[] arr_startDate = startDate.Split('.');
				dtStartDate = new DateTime(Int32.Parse(arr_startDate[0]), Int32.Parse(arr_startDate[1]),
				                           Int32.Parse(arr_startDate[2]), 0, 0, 0);

				string[] arr_endDate = endDate.Split('.');
				dtEndDate = new DateTime(Int32.Parse(arr_endDate[0]), Int32.Parse(arr_endDate[1]),
				                         Int32.Parse(arr_endDate[2]), 23, 59, 59);
			}
			catch
			{
			}

            // Refreshes the license marker before any source is read; failures are swallowed
            // inside it, so loading goes on regardless.
            EnsureLicenseStatus();
		    // The server-side source settings and the client config below are both read from the
		    // same calendarExtension argument.
		    var cache = Converter.ParseDataSourceConfig(calendarExtension, spContext);
            var dataSources = cache.DataSources;
			var notVisibleDataSources = new List<Guid>();
			var jsSerializer = new JavaScriptSerializer();

			ClientDataSourceConfig clientConfig = null;
			string clientId = string.Empty;
			// calendarExtension is either a two-element array (the JSON client config, then a
			// client id) or the JSON config itself.
			if (calendarExtension.GetType() == typeof(object[]))
			{
				clientConfig = jsSerializer.Deserialize<ClientDataSourceConfig>(((object[])calendarExtension)[0].ToString());
				clientId = ((object[])calendarExtension)[1].ToString();
			}
			else
			{
				clientConfig = jsSerializer.Deserialize<ClientDataSourceConfig>(calendarExtension.ToString());
			}
			string etf = string.Empty;
			string localization = string.Empty;

			// The title format and localization are passed to the helpers; both stay empty when
			// the JSON deserializes to null.
			if (clientConfig != null)
			{
				etf = clientConfig.EventTitleFormat;
				localization = clientConfig.Localization;
			}

			string userId = string.Empty;
			if (spContext == null)
			{
				Logger.LogError("VCalendar: LoadItemsInternal SPContext.Current is null");
			}

			// Without a current user the id is empty, so the cookie name then ends in an
			// underscore.
			if (spContext != null && spContext.Web != null && spContext.Web.CurrentUser != null)
				userId = spContext.Web.CurrentUser.ID.ToString();

			// With StorageId "abc" and user ID 7 the name is "vc_abc_7". The visibility web
			// methods build the same name, and they write the list that is read here.
			string cookieName = "vc_" + clientConfig.StorageId + "_" + userId;
			var cookie = HttpContext.Current.Request.Cookies[cookieName];
			if (cookie != null)
			{
				// The cookie holds a JSON array of hidden source GUIDs; any source whose ID is in
				// it is skipped below.
				notVisibleDataSources = jsSerializer.Deserialize<List<Guid>>(cookie.Value);
			}

			#region Loads events from each dataSource

			if (dataSources != null)
			{
				// Passed into the SharePoint, SQL and Exchange helpers and replaced by their out
				// parameter, so each later call sees what the earlier sources reported.
				bool noDataMessageAlreadyAdded = false;
				foreach (DataSourceSetting dataSource in dataSources)
				{
					if (dataSource.DataSourceParams.Count == 0)
					{
						continue;
					}
					// Only the exact string "False" (bool false's ToString) disables a source. A
					// lowercase "false" does not match, so that source is still loaded.
					if (dataSource.DataSourceParams["Enabled"] == false.ToString())
					{
						continue;
					}

					if (notVisibleDataSources != null)
					{
						if (notVisibleDataSources.Contains(dataSource.ID))
						{
							continue;
						}

					}

                    // Dispatch compares DataSourceType with enum member names. A source whose type
                    // matches no branch adds nothing to the result.
                    if (dataSource.DataSourceType == DataSourceListType.SharePointList.ToString())
					{
						if (!dataSource.DataSourceParams.ContainsKey("SPListId") ||
						    !dataSource.DataSourceParams.ContainsKey("SPWebId"))
						{
							continue;
						}

						// Switches off SharePoint's automatic access-denied handling for this list
						// read, so a denied read surfaces as an exception for the catch below. The
						// finally restores the previous value whether the read succeeds or fails.
						bool bkp = SPSecurity.CatchAccessDeniedException;
						SPSecurity.CatchAccessDeniedException = false;
						try
						{
							CalendarEvent[] events = ListDataSourceHelper.GetCalendarEventsForList(
								dataSource,
								new Guid(dataSource.DataSourceParams["SPWebId"]),
								new Guid(dataSource.DataSourceParams["SPListId"]),
								dtStartDate,
								dtEndDate,
								noDataMessageAlreadyAdded,
								out noDataMessageAlreadyAdded,
								this.Server,
								etf
								);
							// The cast to T runs inside the try, so a wrong T is logged like a
							// load failure for this source.
							foreach (CalendarEvent item in events)
							{
                                eventsList.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
							}
						}
						catch (Exception lastException)
						{
							// A failing source is logged and skipped. Any events it added before
							// the failure stay in the list.
							new CalendarDiagnosticsService().WriteSourcedMessage(CalendarDiagnosticsService.ToFourCharCode("abcd"), CalendarDiagnosticsService.EventLevel.Monitorable, "Prirador.SharePoint.CalendarWebPart", "Prirador Ajax Calendar", "Web parts", "SPList datasource: " + lastException);
						}
						finally
						{
							SPSecurity.CatchAccessDeniedException = bkp;
						}
					}
                    else if (dataSource.DataSourceType == DataSourceListType.SQLList.ToString())
					{
						try
						{
							CalendarEvent[] events = SqlDataSourceHelper.LoadEvents(
								dataSource, dtStartDate, dtEndDate, noDataMessageAlreadyAdded, out noDataMessageAlreadyAdded, etf);
							foreach (CalendarEvent item in events)
							{
								eventsList.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
							}
						}
						catch (Exception lastException)
						{
							new CalendarDiagnosticsService().WriteSourcedMessage(CalendarDiagnosticsService.ToFourCharCode("abcd"), CalendarDiagnosticsService.EventLevel.Monitorable, "Prirador.SharePoint.CalendarWebPart", "Prirador Ajax Calendar", "Web parts", "SQL datasource: " + lastException);
						}
					}
                    else if (dataSource.DataSourceType == DataSourceListType.Exchange.ToString())
                    {
						
                        // Exchange also receives the localization and the whole client config,
                        // which the SharePoint and SQL branches do not get.
                        try
                        {
                            CalendarEvent[] events = ExchangeDataSourceHelper.GetCalendarEvents(
                                                            dataSource, dtStartDate, 
                                                            dtEndDate, noDataMessageAlreadyAdded, 
                                                            out noDataMessageAlreadyAdded, etf, 
                                                            localization, clientConfig);
                            foreach (CalendarEvent item in events)
                            {
                                eventsList.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("VACC ExLoad: " + ex);
                        }
                    }
					else if (dataSource.DataSourceType == DataSourceListType.Xml.ToString())
					{
						// In this branch and the ones below, continue only ends the iteration
						// early, which is the same as reaching the end of the loop body.
						CalendarEvent[] events;

						try
						{
							events = CalendarEventLoader.LoadEventsFromXml(
								dataSource,
								dtStartDate,
								dtEndDate,
								etf);

							foreach (CalendarEvent item in events)
							{
								eventsList.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
							}
						}
						catch(Exception ex)
						{
							new CalendarDiagnosticsService().WriteSourcedMessage(CalendarDiagnosticsService.ToFourCharCode("abcd"), CalendarDiagnosticsService.EventLevel.Monitorable, "Prirador.SharePoint.CalendarWebPart", "Prirador Ajax Calendar", "Web parts", "XML datasource: " + ex);
							continue;
						}
					}
					else if (dataSource.DataSourceType == DataSourceListType.Google.ToString())
					{
						CalendarEvent[] events;

                        try
                        {
                            // Google and Salesforce take the client config but not the no-data
                            // flag, so they neither read nor change it.
                            events = GoogleDataSourceHelper.GetEvents(dataSource,
                                dtStartDate,
                                dtEndDate,
                                etf,
                                clientConfig);

                            foreach (CalendarEvent item in events)
                            {
                                eventsList.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex.ToString());
                            continue;
                        }
					}
                    else if (dataSource.DataSourceType == DataSourceListType.SalesForce.ToString())
                    {
                        CalendarEvent[] events;

                        try
                        {
                            events = SalesforceDataSourceHelper.LoadSalesforceEvents(dataSource,
                                dtStartDate,
                                dtEndDate,
                                etf,
                                clientConfig);

                            foreach (CalendarEvent item in events)
                            {
                                eventsList.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex.ToString());
                            continue;
                        }
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.External.ToString())
                    {
                        CalendarEvent[] events;

                        try
                        {
                            // Errors from external and SPWebService sources go only to Logger, not
                            // to the diagnostics service used above.
                            events = ExternalDataSourceHelper.GetExternalEvents(dataSource,
                                dtStartDate,
                                dtEndDate,
                                etf);

                            foreach (CalendarEvent item in events)
                            {
                                eventsList.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex.ToString());
                            continue;
                        }
                    }
                    else if (dataSource.DataSourceType == DataSourceListType.SPWebService.ToString())
                    {
                        try
                        {
                            CalendarEvent[] events = SPWSDataSource.GetCalendarEvents(dataSource, dtStartDate,
                                dtEndDate, etf);

                            foreach (CalendarEvent item in events)
                            {
                                eventsList.Add((T)CreateDataSourceItem(item, dataSource.ID.ToString()));
                            }

                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex.ToString());
                        }
                    }
				}
			}

			#endregion

			// An empty array results when no sources are configured, or when every source is
			// skipped or fails.
			return eventsList.ToArray();
		}
        /// <summary>
        /// Dates here have six dotted parts, year.month.day.hour.minute.second, so a string ending
        /// in ".14.30.0" means 14:30:00 on that day. A parse failure keeps the now /
        /// now-plus-one-minute defaults. extentions is compared as the source ID string itself,
        /// unlike update and delete, which read its "ID" entry. Xml and SPWebService sources have
        /// no branch, so nothing is created for them.
        /// </summary>
        protected virtual void CreateItemInternal(
			string title,
			string startDate,
			string endDate,
			string description,
			bool isAllDay,
			object extentions,
			object calendarExtension)
		{
            var spContext = SPContext.Current;
			DateTime dtStartDate = DateTime.Now;
			DateTime dtEndDate = DateTime.Now.AddMinutes(1);
			try
			{
				string[] arr_startDate = startDate.Split('.');
				dtStartDate = new DateTime(Int32.Parse(arr_startDate[0]), Int32.Parse(arr_startDate[1]),
				                           Int32.Parse(arr_startDate[2]), Int32.Parse(arr_startDate[3]),
				                           Int32.Parse(arr_startDate[4]), Int32.Parse(arr_startDate[5]));

				string[] arr_endDate = endDate.Split('.');
				dtEndDate = new DateTime(Int32.Parse(arr_endDate[0]), Int32.Parse(arr_endDate[1]),
				                         Int32.Parse(arr_endDate[2]), Int32.Parse(arr_endDate[3]),
				                         Int32.Parse(arr_endDate[4]), Int32.Parse(arr_endDate[5]));
			}
			catch
			{
			}

			// Only the SharePoint, Google and Salesforce branches use clientConfig.
			JavaScriptSerializer serializer = new JavaScriptSerializer();
			ClientDataSourceConfig clientConfig = null;
			string clientId = string.Empty;
			if (calendarExtension.GetType() == typeof(object[]))
			{
				clientConfig = serializer.Deserialize<ClientDataSourceConfig>(((object[])calendarExtension)[0].ToString());
				clientId = ((object[])calendarExtension)[1].ToString();
			}
			else
			{
				clientConfig = serializer.Deserialize<ClientDataSourceConfig>(calendarExtension.ToString());
			}

			var cache = Converter.ParseDataSourceConfig(calendarExtension, spContext);
			foreach (DataSourceSetting dataSource in cache.DataSources)
			{
				// Guid.ToString() gives the lowercase, hyphenated format, so an ID sent in
				// uppercase or with braces matches no source and nothing is created.
				if (dataSource.ID.ToString() == extentions.ToString())
				{
					if (dataSource.DataSourceType == DataSourceListType.SharePointList.ToString())
					{
						ListDataSourceHelper.CreateListItem(
							dataSource,
							title,
							dtStartDate,
							dtEndDate,
							description,
							isAllDay,
							clientConfig);
					}
					else if (dataSource.DataSourceType == DataSourceListType.SQLList.ToString())
					{
						SqlDataSourceHelper.InsertSqlItem(
							dataSource,
							title,
							dtStartDate,
							dtEndDate,
							description,
							isAllDay);
					}
					else if (dataSource.DataSourceType == DataSourceListType.Exchange.ToString())
					{
						ExchangeDataSourceHelper.CreateExchangeAppointment(
							dataSource,
							title,
							dtStartDate,
							dtEndDate,
							description,
							isAllDay);
					}
					else if (dataSource.DataSourceType == DataSourceListType.Google.ToString())
					{
						GoogleDataSourceHelper.CreateEvent(
							dataSource,
							title,
							dtStartDate,
							dtEndDate,
							description,
							isAllDay,
							clientConfig);
					}
					else if (dataSource.DataSourceType == DataSourceListType.SalesForce.ToString())
					{
						SalesforceDataSourceHelper.CreateSalesforceEvent(
							dataSource,
							title,
							dtStartDate,
							dtEndDate,
							description,
							isAllDay,
							clientConfig);
					}
                    else if (dataSource.DataSourceType == DataSourceListType.External.ToString())
                    {
                        ExternalDataSourceHelper.CreateExternalItem(
                            dataSource,
                            title,
                            dtStartDate,
                            dtEndDate,
                            description,
                            isAllDay);
                    }
				}
			}
		}

        /// <summary>
        /// Expects extentions to be a Dictionary&lt;string, object&gt; with the source GUID under
        /// "ID" and, optionally, a nested "DataSourceParams" dictionary. Any other type makes the
        /// cast throw before any source is touched. The date format and parse fallback are the same
        /// as for create.
        /// </summary>
        protected virtual void UpdateItemInternal(
			string uid,
			string title,
			string startDate,
			string endDate,
			string description,
			bool isAllDay,
			object extentions,
			object calendarExtension)
		{
            var spContext = SPContext.Current;
			DateTime dtStartDate = DateTime.Now;
			DateTime dtEndDate = DateTime.Now.AddMinutes(1);
			try
			{
				string[] arr_startDate = startDate.Split('.');
				dtStartDate = new DateTime(Int32.Parse(arr_startDate[0]), Int32.Parse(arr_startDate[1]),
				                           Int32.Parse(arr_startDate[2]), Int32.Parse(arr_startDate[3]),
				                           Int32.Parse(arr_startDate[4]), Int32.Parse(arr_startDate[5]));

				string[] arr_endDate = endDate.Split('.');
				dtEndDate = new DateTime(Int32.Parse(arr_endDate[0]), Int32.Parse(arr_endDate[1]),
				                         Int32.Parse(arr_endDate[2]), Int32.Parse(arr_endDate[3]),
				                         Int32.Parse(arr_endDate[4]), Int32.Parse(arr_endDate[5]));
			}
			catch
			{
			}

			var extensionsDic = (Dictionary<string, object>) extentions;
			Guid guid = new Guid(extensionsDic["ID"].ToString());
			// Only the Exchange branch receives these parameters. The value is null when the key
			// is absent or holds something other than a dictionary.
			Dictionary<string, object> dataSourceParams = extensionsDic.ContainsKey("DataSourceParams") ? extensionsDic["DataSourceParams"] as Dictionary<string, object> : null;

			JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
			ClientDataSourceConfig clientConfig = null;
			string clientId = string.Empty;
			if (calendarExtension.GetType() == typeof (object[]))
			{
				clientConfig = jsSerializer.Deserialize<ClientDataSourceConfig>(((object[]) calendarExtension)[0].ToString());
				clientId = ((object[]) calendarExtension)[1].ToString();
			}
			else
			{
				clientConfig = jsSerializer.Deserialize<ClientDataSourceConfig>(calendarExtension.ToString());
			}

			var cache = Converter.ParseDataSourceConfig(calendarExtension, spContext);
			foreach (DataSourceSetting dataSource in cache.DataSources)
			{
				// Matching is by Guid value, so the case and brace format of the ID string do not
				// matter here, unlike create.
				if (dataSource.ID == guid)
				{
					if (dataSource.DataSourceType == DataSourceListType.SharePointList.ToString())
					{
						ListDataSourceHelper.UpdateListItem(
							dataSource,
							uid,
							title,
							dtStartDate,
							dtEndDate,
							description,
							isAllDay);
					}
					else if (dataSource.DataSourceType == DataSourceListType.SQLList.ToString())
					{
						SqlDataSourceHelper.UpdateSqlItem(
							dataSource,
							uid,
							title,
							dtStartDate,
							dtEndDate,
							description,
							isAllDay);
					}
					else if (dataSource.DataSourceType == DataSourceListType.Exchange.ToString())
					{
						ExchangeDataSourceHelper.UpdateExchangeAppointment(
							dataSource,
							uid,
							title,
							dtStartDate,
							dtEndDate,
							description,
							isAllDay,
							dataSourceParams);
					}
					else if (dataSource.DataSourceType == DataSourceListType.Google.ToString())
					{
						GoogleDataSourceHelper.UpdateEvent(
							dataSource,
							uid,
							title,
							dtStartDate,
							dtEndDate,
							description,
							isAllDay,
							clientConfig);
					}
					else if (dataSource.DataSourceType == DataSourceListType.SalesForce.ToString())
					{
						SalesforceDataSourceHelper.UpdateSalesforceEvent(
							dataSource,
							uid,
							title,
							dtStartDate,
							dtEndDate,
							description,
							isAllDay,
							clientConfig);
					}
                    else if (dataSource.DataSourceType == DataSourceListType.External.ToString())
                    {
                        ExternalDataSourceHelper.UpdateExternalItem(
                            dataSource,
                            uid,
                            title,
                            dtStartDate,
                            dtEndDate,
                            description,
                            isAllDay);
                    }
				}
			}
		}

		/// <summary>
		/// Calls delete with the uid on the configured source whose ID extentions carries ("ID",
		/// as for update), so an item with the same uid in another source is left alone.
		/// </summary>
		public void DeleteItemInternal(string uid, object extentions, object calendarExtension)
		{
		    var spContext = SPContext.Current;
			ClientDataSourceConfig clientConfig = null;
			string clientId = string.Empty;
			JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
			if (calendarExtension.GetType() == typeof(object[]))
			{
				clientConfig = jsSerializer.Deserialize<ClientDataSourceConfig>(((object[])calendarExtension)[0].ToString());
				clientId = ((object[])calendarExtension)[1].ToString();
			}
			else
			{
				clientConfig = jsSerializer.Deserialize<ClientDataSourceConfig>(calendarExtension.ToString());
			}
			// Throws before any source is touched when extentions is not a dictionary, or when its
			// "ID" is missing or is not a GUID.
			Guid guid = new Guid(((Dictionary<string, object>) extentions)["ID"].ToString());

            var cache = Converter.ParseDataSourceConfig(calendarExtension, spContext);
            foreach (DataSourceSetting dataSource in cache.DataSources)
			{
				// Xml and SPWebService sources have no delete branch, so a matching source of
				// either type is left unchanged.
				if (dataSource.ID != guid)
					continue;
                if (dataSource.DataSourceType == DataSourceListType.SharePointList.ToString())
				{
					ListDataSourceHelper.DeleteListItem(
						dataSource,
						uid);
				}
				else if(dataSource.DataSourceType == DataSourceListType.SQLList.ToString())
				{
					SqlDataSourceHelper.DeleteSqlItem(
						dataSource,
						uid);
				}
				else if (dataSource.DataSourceType == DataSourceListType.Exchange.ToString())
				{
					ExchangeDataSourceHelper.DeleteExchangeItem(
						dataSource,
						uid);
				}
				else if (dataSource.DataSourceType == DataSourceListType.Google.ToString())
				{
					GoogleDataSourceHelper.DeleteEvent(
						dataSource,
						uid,
						clientConfig);
				}
				else if (dataSource.DataSourceType == DataSourceListType.SalesForce.ToString())
				{
					SalesforceDataSourceHelper.DeleteSalesforceEvent(
						dataSource,
						uid,
						clientConfig);
				}
                else if (dataSource.DataSourceType == DataSourceListType.External.ToString())
                {
                    ExternalDataSourceHelper.DeleteExternalItem(
                        dataSource,
                        uid);
                }
			}
		}

		#region License handling

		/// <summary>
		/// Keeps a license identifier in session under "LicenseStatus" and in request items under
		/// "LicUid". If session holds a non-empty value, it is copied into items. Otherwise any
		/// value already in items is used. If both are empty, LicensingHelper.IsTrialLicense() is
		/// called and "LicUid" is read from items afterwards. The result is then written back to
		/// session. Any exception, such as no session or no "LicUid" after the call, is swallowed
		/// and session is left as it was.
		/// </summary>
		private void EnsureLicenseStatus()
		{
			string uid = string.Empty;

			try
			{
				if (this.Session["LicenseStatus"] != null)
				{
					uid = (string) this.Session["LicenseStatus"];
					if (!string.IsNullOrEmpty(uid))
					{
						if (!HttpContext.Current.Items.Contains("LicUid"))
						{
							HttpContext.Current.Items.Add("LicUid", uid);
						}
					}
				}

				// if license not validated
				if (string.IsNullOrEmpty(uid))
				{
					// try to get license from request cache
					if (HttpContext.Current.Items.Contains("LicUid"))
					{
						uid = HttpContext.Current.Items["LicUid"].ToString();
					}
				}

				// if still no license found, force validation!
				if (string.IsNullOrEmpty(uid))
				{
					LicensingHelper.IsTrialLicense();
					uid = HttpContext.Current.Items["LicUid"].ToString();
				}

				this.Session["LicenseStatus"] = uid;
			}
			catch
			{
				// can't validate license!
			}
		}

		#endregion

        /// <summary>
        /// Only SharePoint list sources give a tooltip; any other type, or no source with that ID,
        /// returns an empty string. If several settings share the ID, the last match wins.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string LoadTooltip(object extension, object uid, object calendarExtension)
        {
            var spContext = SPContext.Current;
            string result = string.Empty;
            var extensionsDic = (Dictionary<string, object>)extension;
            Guid guid = new Guid(extensionsDic["ID"].ToString());

            var cache = Converter.ParseDataSourceConfig(calendarExtension, spContext);
            foreach (DataSourceSetting dataSource in cache.DataSources)
            {
                if (dataSource.ID == guid)
                {
                    if (dataSource.DataSourceType == DataSourceListType.SharePointList.ToString())
                    {
                        result = ListDataSourceHelper.GetItemTooltip(dataSource, uid.ToString());
                    }
                }
            }

            return result;
        }

		/// <summary>
		/// Adds dsId to the hidden list or removes it from that list. Returns true on success and
		/// false when calendarExtension is null. On any exception it returns an OutcomePair of
		/// false and the exception text.
		/// </summary>
		[WebMethod]
		public object ChangeDataSourceVisibility(string dsId, bool visible, object calendarExtension)
		{
			object result = true;

			try
			{
                var spContext = SPContext.Current;
				if (calendarExtension == null)
				{
					result = false;
					return result;
				}

				JavaScriptSerializer jss = new JavaScriptSerializer();
				ClientDataSourceConfig clientConfig = null;
				string clientId = string.Empty;
				if (calendarExtension.GetType() == typeof(object[]))
				{
					clientConfig = jss.Deserialize<ClientDataSourceConfig>(((object[])calendarExtension)[0].ToString());
					clientId = ((object[])calendarExtension)[1].ToString();
				}
				else
				{
					clientConfig = jss.Deserialize<ClientDataSourceConfig>(calendarExtension.ToString());
				}

				string userId = string.Empty;
				if (spContext.Web != null && spContext.Web.CurrentUser != null)
					userId = spContext.Web.CurrentUser.ID.ToString();

				string cookieName = "vc_" + clientConfig.StorageId + "_" + userId;
				var cookie = HttpContext.Current.Request.Cookies[cookieName];

				// For example, a hidden list [A] becomes [A,B] when B is hidden and [B] when A is
				// then shown. Hiding or showing the same source again changes nothing.
				bool isExists = false;
				if (cookie != null)
				{
					isExists = true;

					if (!string.IsNullOrEmpty(cookie.Value))
					{
						List<Guid> dataSourcesNotVisible = jss.Deserialize<List<Guid>>(cookie.Value);
						Guid id = new Guid(dsId);
						if (visible == true)
						{
							if (dataSourcesNotVisible.Contains(id))
							{
								dataSourcesNotVisible.Remove(id);
							}
						}
						else
						{
							if (!dataSourcesNotVisible.Contains(id))
							{
								dataSourcesNotVisible.Add(id);
							}
						}

						cookie.Value = jss.Serialize(dataSourcesNotVisible);
					}
					else
					{
						// An existing cookie with an empty value is replaced by a fresh cookie,
						// which lists dsId only when hiding.
						cookie = new HttpCookie(cookieName);
						if (visible == false)
						{
							cookie.Value = jss.Serialize(new List<Guid> { new Guid(dsId) });
						}
					}
				}
				else
				{
					cookie = new HttpCookie(cookieName);
					if (visible == false)
					{
						cookie.Value = jss.Serialize(new List<Guid> { new Guid(dsId) });
					}
				}

				// Every write renews the 30-day expiry. SameSite Strict keeps browsers from
				// sending the cookie with cross-site requests.
				cookie.Expires = DateTime.Now.AddDays(30);
				cookie.SameSite = SameSiteMode.Strict;
				// A cookie that came with the request is replaced in the response with Set; a new
				// one is added.
				if (isExists)
				{
					HttpContext.Current.Response.Cookies.Set(cookie);
				}
				else
				{
					HttpContext.Current.Response.Cookies.Add(cookie);
				}
			}
			catch (Exception ex)
			{
				result = new Prirador.SharePoint.MiniCalendar.OutcomePair<bool, string>(false, ex.ToString());
			}

			return result;
		}

		/// <summary>
		/// Makes every source visible by writing an empty JSON array as the hidden list, reusing
		/// the request's cookie object when there is one. The result values match
		/// ChangeDataSourceVisibility.
		/// </summary>
		[WebMethod]
		public object SelectAllDataSources(object calendarExtension)
		{
			object result = true;

			try
			{
                var spContext = SPContext.Current;
                if (calendarExtension == null)
				{
					result = false;
					return result;
				}

				JavaScriptSerializer jss = new JavaScriptSerializer();
				ClientDataSourceConfig clientConfig = null;
				string clientId = string.Empty;
				if (calendarExtension.GetType() == typeof(object[]))
				{
					clientConfig = jss.Deserialize<ClientDataSourceConfig>(((object[])calendarExtension)[0].ToString());
					clientId = ((object[])calendarExtension)[1].ToString();
				}
				else
				{
					clientConfig = jss.Deserialize<ClientDataSourceConfig>(calendarExtension.ToString());
				}

				string userId = string.Empty;
				if (spContext.Web != null && spContext.Web.CurrentUser != null)
					userId = spContext.Web.CurrentUser.ID.ToString();

				string cookieName = "vc_" + clientConfig.StorageId + "_" + userId;
				var cookie = HttpContext.Current.Request.Cookies[cookieName];
				if (cookie == null)
				{
					cookie = new HttpCookie(cookieName);
				}

				bool isExists = false;
				cookie.Value = "[]";
				cookie.Expires = DateTime.Now.AddDays(30);
				if (isExists)
				{
					HttpContext.Current.Response.Cookies.Set(cookie);
				}
				else
				{
					HttpContext.Current.Response.Cookies.Add(cookie);
				}
			}
			catch (Exception ex)
			{
				result = new Prirador.SharePoint.MiniCalendar.OutcomePair<bool, string>(false, ex.ToString());
			}

			return result;
		}

		/// <summary>
		/// Hides every source listed in the client config by writing all of their IDs as the hidden
		/// list. The IDs are written as strings, and LoadItemsInternal reads them back as GUIDs.
		/// Sources that appear only in the server-side settings stay visible. If
		/// clientConfig.DataSources is null, "[]" is written.
		/// </summary>
		[WebMethod]
		public object DeselectAllDataSources(object calendarExtension)
		{
			object result = true;

			try
			{
                var spContext = SPContext.Current;
				if (calendarExtension == null)
				{
					result = false;
					return result;
				}

				JavaScriptSerializer jss = new JavaScriptSerializer();
				ClientDataSourceConfig clientConfig = null;
				string clientId = string.Empty;
				if (calendarExtension.GetType() == typeof(object[]))
				{
					clientConfig = jss.Deserialize<ClientDataSourceConfig>(((object[])calendarExtension)[0].ToString());
					clientId = ((object[])calendarExtension)[1].ToString();
				}
				else
				{
					clientConfig = jss.Deserialize<ClientDataSourceConfig>(calendarExtension.ToString());
				}

				string userId = string.Empty;
				if (spContext.Web != null && spContext.Web.CurrentUser != null)
					userId = spContext.Web.CurrentUser.ID.ToString();

				string cookieName = "vc_" + clientConfig.StorageId + "_" + userId;
				var cookie = HttpContext.Current.Request.Cookies[cookieName];
				if (cookie == null)
				{
					cookie = new HttpCookie(cookieName);
				}

				bool isExists = false;

				List<string> dataSourcesNotVisible = new List<string>();
				if (clientConfig.DataSources != null)
				{
					foreach (ClientDataSourceSetting dataSource in clientConfig.DataSources)
					{
						dataSourcesNotVisible.Add(dataSource.ID.ToString());
					}
				}

				cookie.Value = jss.Serialize(dataSourcesNotVisible);

				cookie.Expires = DateTime.Now.AddDays(30);
				if (isExists)
				{
					HttpContext.Current.Response.Cookies.Set(cookie);
				}
				else
				{
					HttpContext.Current.Response.Cookies.Add(cookie);
				}
			}
			catch (Exception ex)
			{
				result = new Prirador.SharePoint.MiniCalendar.OutcomePair<bool, string>(false, ex.ToString());
			}

			return result;
		}



	}
}
