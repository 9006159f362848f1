/*
 * Turns a SharePoint list item holding an alert schedule into an AlertConfig, then decides on each
 * run whether that alert is due. ToAlertConfig copies every schedule column, using a default where
 * a column is empty. The three Skip properties compare the current clock with the configured send
 * time inside a short window. Each one also sets NeedDeletePending as a side effect, so read that
 * flag after the property. SkipDateDependingField also needs ListFields, ElementNew and TimeZone
 * filled in by the caller before it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using System.Xml;
using System.Web;
using System.IO;
using Prirador.SharePoint.AlertsReceivers;
using System.Data;

namespace Prirador.SharePoint.AlertSendJob
{
    public static class AlertConfigExtensions
    {
        /// <summary>
        /// A null item still yields an AlertConfig, but only with a null ConfigItem and default
        /// values, because the column reads are skipped.
        /// </summary>
        public static AlertConfig ToAlertConfig(this SPListItem configItem)
        {
            var config= new AlertConfig(configItem);
            if (configItem != null)
            {
                config.ID = configItem.ID;
                // An empty status column becomes "0", so later string comparisons never see null.
                config.AlertStatus = (configItem[ConfigList.AlertStatusColumnId] ?? "0").ToString();
                config.AlertEventType = (configItem[ConfigList.AlertEventColumnId] ?? "").ToString();
                // An empty column falls back to Guid.Empty, but text that is not a GUID makes the
                // Guid constructor throw FormatException.
                config.AlertListWebID = (Guid)new Guid((configItem[ConfigList.AlertListWebIDColumnId] ?? Guid.Empty.ToString()).ToString());
                config.AlertListTitle = (configItem[ConfigList.AlertListTitleColumnId] ?? "").ToString();
                config.AlertListId = (Guid)new Guid((configItem[ConfigList.AlertListIdColumnId] ?? Guid.Empty.ToString()).ToString());
                config.AlertListView = (configItem[ConfigList.AlertListViewColumnId] ?? "").ToString();
                // Unlike its neighbours this column has no fallback, so the item must hold a send
                // time or the unboxing cast fails.
                config.SendTime = (DateTime)configItem[ConfigList.SendTimeColumnId];
                config.FrequencySentMessage = (configItem[ConfigList.FrequencySentMessageColumnId] ?? "0").ToString();
                config.Weekdays = (configItem[ConfigList.WeekdaysColumnId] ?? "").ToString();
                config.Weekday = (configItem[ConfigList.WeekdayColumnId] ?? "").ToString();
                // The stored value is cast to String before parsing, so the column must hold GUID
                // text rather than another type.
                config.SendDateFieldId = (Guid)new Guid((String)configItem[ConfigList.SendDateFieldColumnId] ?? Guid.Empty.ToString());
                config.SetTimeDayOffset = (Boolean)(configItem[ConfigList.SetTimeDayOffsetColumnId] ?? false);
                // Convert.ToInt32 accepts the "0" fallback as well as a stored number.
                config.ValueDayOffset = Convert.ToInt32((configItem[ConfigList.ValueDayOffsetColumnId] ?? "0"));
                config.TypeDayOffset = (configItem[ConfigList.TypeDayOffsetColumnId] ?? "").ToString();
                config.ValueDayOffsetFieldId = (Guid)new Guid((String)configItem[ConfigList.AlertListIntFieldColumnId] ?? Guid.Empty.ToString());
                config.CommunicationType = (configItem[ConfigList.CommunicationTypeColumnId] ?? "").ToString();
                config.ContactListWebId = (configItem[ConfigList.ContactListWebIdColumnId] ?? "").ToString();
                config.ContactListId = (configItem[ConfigList.ContactListIdColumnId] ?? "").ToString();
                config.ContactListViewId = (configItem[ConfigList.ContactListViewIdColumnId] ?? "").ToString();
                config.MessageAlertSubject = (configItem[ConfigList.MessageAlertSubjectColumnId] ?? "").ToString();
                config.MessageAlertBody = (configItem[ConfigList.MessageAlertBodyColumnId] ?? "").ToString();
                config.MessageAlertHeader = (configItem[ConfigList.MessageAlertHeaderColumnId] ?? "").ToString();
                config.MessageAlertFooter = (configItem[ConfigList.MessageAlertFooterColumnId] ?? "").ToString();
                config.UseExternalHostPath = (Boolean)(configItem[ConfigList.UseExternalHostPathColumnId] ?? false);
                // Read by display name rather than by a ConfigList column id.
                config.ExternalHostPath = (configItem["Schedule External Host Path"] ?? "").ToString();
                config.CustomQuery = (configItem[ConfigList.CustomQueryColumnId] ?? "").ToString();
                config.QueryType = Convert.ToInt32((configItem["Query Type"] ?? "0"));
                // Nullable cast, so an empty last-run column gives null instead of throwing.
                config.LastRunDate = (DateTime?)config.ConfigItem[ConfigList.LastRunDateColumnId];
            }
            return config;
        }

    }

    

    /// <summary>
    /// Flat holder for one alert schedule, plus the per-run context (ListFields, ElementNew,
    /// TimeZone) that the Skip properties read.
    /// </summary>
    public class AlertConfig
    {
        public SPListItem ConfigItem { get; set; }
        public List<SPField> ListFields { get; set; }
        public XmlElement ElementNew { get; set; }
        public SPTimeZone TimeZone { get; set; }
        public int ID { get; set; }
        public string AlertStatus { get; set; }
        public string AlertEventType { get; set; }
        public Guid AlertListWebID { get; set; }
        public string AlertListTitle { get; set; }
        public Guid AlertListId { get; set; }
        public string AlertListView { get; set; }
        public DateTime SendTime { get; set; }
        public string FrequencySentMessage { get; set; }
        public string Weekdays { get; set; }
        public string Weekday { get; set; }
        public Guid SendDateFieldId { get; set; }
        public int ValueDayOffset { get; set; }
        public bool SetTimeDayOffset { get; set; }
        public string TypeDayOffset { get; set; }
        public Guid ValueDayOffsetFieldId { get; set; }
        public string CommunicationType { get; set; }
        public string ContactListWebId { get; set; }
        public string ContactListId { get; set; }
        public string ContactListViewId { get; set; }
        public string MessageAlertSubject { get; set; }
        public string MessageAlertBody { get; set; }
        public string MessageAlertHeader { get; set; }
        public string MessageAlertFooter { get; set; }
        public bool UseExternalHostPath { get; set; }
        public string ExternalHostPath { get; set; }

        public string CustomQuery { get; set; }
        public int QueryType { get; set; }

        /// <summary>
        /// Written by every Skip getter: true when the alert fires now or its moment has passed.
        /// </summary>
        public bool NeedDeletePending { get; set; }
             
        
        public AlertConfig(SPListItem configItem)
        {
            ConfigItem = configItem;
        }


        public DateTime? LastRunDate { get; set; }

        /// <summary>
        /// Weekdays holds day numbers separated by underscores, matched against DayOfWeek (0 is
        /// Sunday). For example, "1_3_5" on a Wednesday matches "3". The day comes from local time,
        /// but the window is checked against UTC. With SendTime 08:00, the alert goes out only
        /// between 08:00 and 08:05 UTC inclusive.
        /// </summary>
        public bool SkipDaily
        {
            get
            {
                bool skip = false;
                var weekDays = Weekdays.Split(new char[]{'_'}, StringSplitOptions.RemoveEmptyEntries).Where(a => a == ((int)DateTime.Now.DayOfWeek).ToString());
                
                if (!weekDays.Any())
                {
                    skip = true;
                }
                else
                {
                    if ((DateTime.UtcNow.TimeOfDay < SendTime.TimeOfDay) || (DateTime.UtcNow.TimeOfDay > SendTime.TimeOfDay.Add(new TimeSpan(0, 5, 0))))
                        skip = true;
                }
                // Set only when the alert is actually sent on this pass.
                NeedDeletePending = !skip;
                return skip;
            }
        }

        /// <summary>
        /// Same rule as SkipDaily, but Weekday holds one day number, compared as a string with the
        /// local day of week.
        /// </summary>
        public bool SkipWeekly
        {
            get
            {
                bool skip = false;
                if (Weekday != ((int)DateTime.Now.DayOfWeek).ToString())
                {
                    skip = true;
                }
                else
                {
                    if ((DateTime.UtcNow.TimeOfDay < SendTime.TimeOfDay) || (DateTime.UtcNow.TimeOfDay > SendTime.TimeOfDay.Add(new TimeSpan(0, 5, 0))))
                        skip = true;
                }
                NeedDeletePending = !skip;
                return skip;
            }
        }

        /// <summary>
        /// Row-level schedule: the alert date comes from a date field in the current row
        /// (ElementNew attributes are named "ows_" plus the field's internal name), shifted by the
        /// offset rule in TypeDayOffset. The window is five minutes for the "0" to "4" rules and
        /// one minute for "5" and "6".
        /// </summary>
        public bool SkipDateDependingField
        {
            get
            {
                var tolerance = 5;
                var skip = false;
                NeedDeletePending = false;
                // Finds the configured date field among the list's fields to learn its internal
                // name.
                var column = ListFields.FirstOrDefault(x => x.Id == SendDateFieldId);
                // No attribute means the row has no date, so there is nothing to schedule against.
                if (ElementNew.Attributes["ows_" + column.InternalName] == null)
                {
                    skip = true;
                }
                else
                {
                    var colVal = ElementNew.Attributes["ows_" + column.InternalName].Value;
                    DateTime colDate;
                    // A trailing Z marks a UTC value. After stripping it, the parsed DateTime has
                    // Unspecified kind, and ToLocalTime treats that as UTC. Otherwise the value is
                    // taken as site-zone time, moved to UTC through TimeZone, then to server local
                    // time.
                    if (colVal.EndsWith("Z"))
                    {
                        colVal = colVal.Substring(0, colVal.Length - 1);
                        colDate = Convert.ToDateTime(colVal).ToLocalTime();
                    }
                    else
                    {
                        colDate = TimeZone.LocalTimeToUTC(Convert.ToDateTime(colVal)).ToLocalTime();
                    }
                    // With SetTimeDayOffset the send time comes from the configured SendTime.
                    // Otherwise it comes from the time portion of the row's date.
                    var colTime= SetTimeDayOffset ? SendTime.ToLocalTime().TimeOfDay : colDate.TimeOfDay;
                    
                    switch (TypeDayOffset)
                    {
                        /*Today SAME DATE*/
                        case "0":
                            // Fires on the field's own date. Example: field date today at 09:00,
                            // now 09:03, which is within 09:00–09:05, so skip stays false.
                            if ((DateTime.Now.Date != colDate.Date) || (DateTime.Now.TimeOfDay<colTime) || (DateTime.Now.TimeOfDay>colTime.Add(new TimeSpan(0, tolerance, 0))))  
                                skip = true;
                            if (skip)
                            {
                                // Once skipped, the row counts as finished if its date is in the
                                // past, or if it is today and the window has already closed.
                                NeedDeletePending = (DateTime.Now.Date > colDate.Date) || ((DateTime.Now.Date == colDate.Date) && (DateTime.Now.TimeOfDay > colTime.Add(new TimeSpan(0, tolerance, 0))));
                            }
                            break;
                        /*Today AFTER DATE*/
                        case "1":
                            // Fires ValueDayOffset days after the field date. With an offset of 3
                            // and a field date of Monday, it fires on Thursday in the window.
                            if ((DateTime.Now.Date != colDate.Date.AddDays(ValueDayOffset)) || (DateTime.Now.TimeOfDay < colTime) || (DateTime.Now.TimeOfDay > colTime.Add(new TimeSpan(0, tolerance, 0)))) 
                                skip = true;
                            if (skip)
                            {
                                NeedDeletePending = (DateTime.Now.Date > colDate.Date.AddDays(ValueDayOffset)) || ((DateTime.Now.Date == colDate.Date.AddDays(ValueDayOffset)) && (DateTime.Now.TimeOfDay > colTime.Add(new TimeSpan(0, tolerance, 0))));
                            }
                            break;
                        case "2":
                            // Mirror of "1": fires ValueDayOffset days before the field date.
                            if ((DateTime.Now.Date != colDate.Date.AddDays(-ValueDayOffset)) || (DateTime.Now.TimeOfDay < colTime) || (DateTime.Now.TimeOfDay > colTime.Add(new TimeSpan(0, tolerance, 0))))
                                skip = true;
                            if (skip)
                            {
                                NeedDeletePending = (DateTime.Now.Date > colDate.Date.AddDays(-ValueDayOffset)) || ((DateTime.Now.Date == colDate.Date.AddDays(-ValueDayOffset)) && (DateTime.Now.TimeOfDay > colTime.Add(new TimeSpan(0, tolerance, 0))));
                            }
                            break;
                        case "3":
                            // The offset is read per row from a number field
                            // (ValueDayOffsetFieldId). Its raw attribute value is formatted by
                            // SPFieldNumber.GetFieldValueAsText and then converted to int, so the
                            // result must be whole-number text.
                            var columnInt = ListFields.FirstOrDefault(x => x.Id == ValueDayOffsetFieldId);
                            var value = Convert.ToInt32((ListFields.FirstOrDefault(x => x.Id == ValueDayOffsetFieldId) as SPFieldNumber).GetFieldValueAsText(ElementNew.Attributes["ows_" + columnInt.InternalName].Value));
                            // The target date is the field date plus the row's own offset.
                            if ((DateTime.Now.Date != colDate.Date.AddDays(value) || (DateTime.Now.TimeOfDay < colTime) || (DateTime.Now.TimeOfDay > colTime.Add(new TimeSpan(0, tolerance, 0)))))
                                skip = true;
                            if (skip)
                            {
                                NeedDeletePending = (DateTime.Now.Date > colDate.Date.AddDays(value)) || ((DateTime.Now.Date == colDate.Date.AddDays(value)) && (DateTime.Now.TimeOfDay > colTime.Add(new TimeSpan(0, tolerance, 0))));
                            }
                            break;
                        case "4":
                            var columnInt2 = ListFields.FirstOrDefault(x => x.Id == ValueDayOffsetFieldId);
                            // Same row-level offset as "3", but subtracted from the field date.
                            var value2 = Convert.ToInt32((ListFields.FirstOrDefault(x => x.Id == ValueDayOffsetFieldId) as SPFieldNumber).GetFieldValueAsText(ElementNew.Attributes["ows_" + columnInt2.InternalName].Value));
                            if ((DateTime.Now.Date != colDate.Date.AddDays(-value2) || (DateTime.Now.TimeOfDay < colTime) || (DateTime.Now.TimeOfDay > colTime.Add(new TimeSpan(0, tolerance, 0)))))
                                skip = true;
                            if (skip)
                            {
                                NeedDeletePending = (DateTime.Now.Date > colDate.Date.AddDays(-value2)) || ((DateTime.Now.Date == colDate.Date.AddDays(-value2)) && (DateTime.Now.TimeOfDay > colTime.Add(new TimeSpan(0, tolerance, 0))));
                            }
                            break;
                        /*More or equals current date*/
                        case "5":
                            // Fires once a day, within a one-minute window, on every day from
                            // ValueDayOffset days before the field date up to the field date.
                            // Example: offset 2 means it fires on three consecutive days.
                            if (DateTime.Now.Date < colDate.Date.AddDays(-ValueDayOffset) || (DateTime.Now.Date>colDate.Date) || (DateTime.Now.TimeOfDay<colTime) || (DateTime.Now.TimeOfDay>colTime.Add(new TimeSpan(0, 1, 0))))
                                skip = true;
                            // Finished after the field date has passed, or on the field date
                            // itself once it has fired.
                            NeedDeletePending = ((DateTime.Now.Date>colDate.Date) || (!skip && (DateTime.Now.Date==colDate.Date)));
                            break;
                        /*Less or equals current date*/
                        case "6":
                            // Fires daily, within one minute, from the field date through
                            // ValueDayOffset days after it. The lower bound compares against the
                            // UTC date, while the other checks use local time.
                            if (DateTime.Now.Date > colDate.Date.AddDays(ValueDayOffset) || (DateTime.UtcNow.Date<colDate.Date) || (DateTime.Now.TimeOfDay<colTime) || (DateTime.Now.TimeOfDay>colTime.Add(new TimeSpan(0, 1, 0))))
                                skip = true;
                            // Finished after the last day, or on the last day once it has fired.
                            NeedDeletePending = ((DateTime.Now.Date>colDate.Date.AddDays(ValueDayOffset)) || (!skip && (DateTime.Now.Date==colDate.Date.AddDays(ValueDayOffset))));
                            break;
                    }
                }

                // Any TypeDayOffset value outside "0"–"6" leaves skip false and NeedDeletePending
                // false, so the alert is sent on every pass.
                return skip;
            }
        }
    }

}
