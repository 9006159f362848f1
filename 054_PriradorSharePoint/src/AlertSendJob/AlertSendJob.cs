/*
 * Runs one alert's send job from static, shared state and keeps that alert's log. Assigning
 * objCurWorkItem converts the configuration item into a cached AlertConfig. That assignment must
 * come first, because every schedule property below reads from that cache, and the item-less
 * SaveLog overloads write to that item. TimerTriggeredThisRun combines the last run date, the
 * send-date field's format and the configured send time to decide whether this pass should send.
 * Progress text builds up in a shared buffer that SaveJobLogError and SaveJobLogMessage flush to
 * the trace provider. SaveLog reads the stored JSON log, changes one field or the item's status
 * columns, and writes the JSON back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Prirador.SharePoint.AlertWebPart;
using Prirador.SharePoint.AlertsReceivers;
using System.Web;
namespace Prirador.SharePoint.AlertSendJob
{
    internal class AlertSendJob : AlertJobBase
    {
        internal static AlertConfig _alerConfigPrivate;
        public static readonly object obj = new object();
        private static SPListItem _objCurWorkItem;
        /// <summary>
        /// Number of minutes used twice: as the width of the send window after ScheduledTime, and
        /// as the polling interval in the minute-modulo test.
        /// </summary>
        public const Int16 SP2013SharePointAlertsMinute = 5;

        private static DateTime _dtJobStarted;
        private static SPList _workItemList;
        private static AlertsAttribute assemblyInfo = new AlertsAttribute();
        /// <summary>
        /// Shared buffer of pending log text. It is emptied by ClearJobLog and by each flush.
        /// </summary>
        private static StringBuilder _jobLogger = new StringBuilder();
        /// <summary>
        /// While true, a LastResult save does not stamp the last run date column. ClearJobLog and
        /// both flushes reset it to false.
        /// </summary>
        public static bool BIsSuccess = false;

        internal static DateTime JobStarted { get { return _dtJobStarted; } set { _dtJobStarted = value; } }
        internal static SPListItem objCurWorkItem
        {
            get
            {
                return _objCurWorkItem;
            }
            // Each assignment re-reads the configuration from the new item. Until the first
            // assignment the cached config is null, and every config-backed property below depends
            // on it.
            set
            {
                _objCurWorkItem = value;
                _alerConfigPrivate = _objCurWorkItem.ToAlertConfig();
            }
        }

        internal static SPList WorkItemList { get { return _workItemList; } set { _workItemList = value; } }

        internal static string AlertStatus
        {
            get
            {
                return _alerConfigPrivate.AlertStatus;
            }
        }

        internal static DateTime? LastRunDate
        {
            get
            {
                return _alerConfigPrivate.LastRunDate == null ? null : (DateTime?)_alerConfigPrivate.LastRunDate.Value;
            }
        }

        internal static Guid JobListWebId
        {
            get
            {
                return _alerConfigPrivate.AlertListWebID;
            }
        }

        internal static Guid JobListId
        {
            get
            {
                return _alerConfigPrivate.AlertListId;
            }
        }

        internal static string JobListTitle
        {
            get
            {
                return _alerConfigPrivate.AlertListTitle;
            }
        }

        internal static Guid JobSendDateFieldId
        {
            get
            {
                return _alerConfigPrivate.SendDateFieldId;
            }
        }

        internal static int JobValueDayOffset
        {
            get
            {
                return _alerConfigPrivate.ValueDayOffset;
            }
        }

        internal static string JobListView
        {
            get
            {
                return _alerConfigPrivate.AlertListView;
            }
        }

        internal static string JobCustomQuery
        {
            get
            {
                return _alerConfigPrivate.CustomQuery;
            }
        }

        internal static int JobQueryType
        {
            get
            {
                return _alerConfigPrivate.QueryType;
            }
        }

        internal static bool JobSetTimeDayOffset
        {
            get
            {
                return _alerConfigPrivate.SetTimeDayOffset;
            }
        }

        internal static string JobTypeDayOffset
        {
            get
            {
                return _alerConfigPrivate.TypeDayOffset;
            }
        }

        internal static TimeSpan ScheduledTime
        {
            get
            {
                // A time of day is taken from SendTime only when the send-date field is not
                // date-only or a time offset is configured; otherwise the fixed time is 01:00. For
                // example, a SendTime of 08:30 local time gives 08:30.
                if ((!SendDateFieldIsDateTime || JobSetTimeDayOffset))
                {
                    DateTime tmp = _alerConfigPrivate.SendTime;
                    return tmp.ToLocalTime().TimeOfDay;
                }
                else
                    return new TimeSpan(1, 0, 0);
            }
        }

        internal static bool IsActive
        {
            get
            {
                return AlertStatus == "0";
            }
        }

        internal static string SendDateFieldName
        {
            get
            {
                // Resolves the configured send-date field id to that field's internal name in the
                // work item list.
                return _workItemList.Fields.Cast<SPField>().FirstOrDefault(f => f.Id == JobSendDateFieldId).InternalName;
            }
        }

        internal static SPField SendDateField
        {
            get
            {
                return _workItemList.Fields.GetFieldByInternalName(SendDateFieldName);
            }
        }

        internal static bool SendDateFieldIsDateTime
        {
            get
            {
                // True only when the send-date field's display format is DateOnly.
                return ((SPFieldDateTime)SendDateField).DisplayFormat == SPDateTimeFieldFormatType.DateOnly;
            }
        }

        internal static bool IsEventDateTrigger
        {
            get
            {
                return _alerConfigPrivate.AlertEventType == "-1";
            }
        }

        internal static bool TimerTriggeredThisRun
        {
            get
            {
                // In scheduled-time mode, the pass sends only when now lies strictly inside the
                // 5-minute window after ScheduledTime and the alert has not already run today
                // after that time. If a last run exists, it must also be over 60 minutes old.
                // Example: scheduled 08:00, last run yesterday, now 08:03 gives true; now 08:06
                // gives false.
                if ((JobSetTimeDayOffset || SendDateFieldIsDateTime))
                {
                    bool isCurrentTime = (LastRunDate == null || !(LastRunDate.Value.Date == DateTime.Now.Date && LastRunDate.Value.TimeOfDay > ScheduledTime))
                        && DateTime.Now.TimeOfDay > ScheduledTime && DateTime.Now.TimeOfDay < ScheduledTime.Add(new TimeSpan(0, SP2013SharePointAlertsMinute, 0));

                    return LastRunDate != null ? LastRunDate.Value.AddMinutes(60) < DateTime.Now && isCurrentTime : isCurrentTime;
                }
                else
                    return LastRunDate != null ? DateTime.Now.Minute % SP2013SharePointAlertsMinute == 0 : true;
            }
        }


        public static AlertsAttribute assemblyVersion
        {
            get { return assemblyInfo; }
            private set { assemblyInfo = value; }
        }

        

        /// <summary>
        /// Empties the buffer and clears the success flag. When lo is true, the new buffer starts
        /// with the assembly version.
        /// </summary>
        public static void ClearJobLog(bool lo = false)
        {
            _jobLogger.Clear();
            BIsSuccess = false;
            if (lo) _jobLogger.AppendFormat("Assembly version {0}; ", assemblyVersion.KanbanVersion);
        }
        /// <summary>
        /// Always stores soKey, not soMsg, as the current item's LastError. If saveError is false
        /// or clearAfter is true, the buffer plus this entry is written as an exception trace and
        /// emptied. Unless clearAfter is true, the entry is then appended to the buffer. With
        /// saveError false, that makes it the first entry of the emptied buffer.
        /// </summary>
        public static void SaveJobLogError(string soKey, string soMsg, bool saveError = true, bool clearAfter = false)
        {
            SaveLog(AlertLogType.LastError, soKey);
            if (!saveError || clearAfter)
            {
                if (!String.IsNullOrWhiteSpace(soKey))
                {
                    _jobLogger.AppendFormat("{0}: {1}; ", soKey, soMsg);
                }
                PriradorTraceProvider.WriteException(new Exception(_jobLogger.ToString()));
                _jobLogger.Clear();
                BIsSuccess = false;
            }
            if (!String.IsNullOrWhiteSpace(soKey) && !clearAfter)
            {
                _jobLogger.AppendFormat("{0}: {1}; ", soKey, soMsg);
            }
        }

        /// <summary>
        /// Same flow as SaveJobLogError, but it records soMsg as LastMessage and flushes through
        /// WriteTrace instead of as an exception.
        /// </summary>
        public static void SaveJobLogMessage(string soMsg, bool saveError = true, bool clearAfter = false)
        {
            SaveLog(AlertLogType.LastMessage, soMsg);
            if (!saveError || clearAfter)
            {
                if (!String.IsNullOrWhiteSpace(soMsg))
                {
                    _jobLogger.AppendFormat("{0}; ", soMsg);
                }
                PriradorTraceProvider.WriteTrace(_jobLogger.ToString());
                _jobLogger.Clear();
                BIsSuccess = false;
            }
            if (!String.IsNullOrWhiteSpace(soMsg) && !clearAfter)
            {
                _jobLogger.AppendFormat("{0}; ", soMsg);
            }
        }

        internal static void SaveLog(AlertLogType jinLogType, string soMessage = "")
        {
            SaveLog(objCurWorkItem, jinLogType, soMessage);
        }



        /// <summary>
        /// Does nothing for a null item. Otherwise it loads the stored log, starting a blank one if
        /// none deserializes, applies one change, and saves the JSON again.
        /// </summary>
        public static void SaveLog(SPListItem objWorkItem, AlertLogType jinLogType, string soMessage = "")
        {
            if (objWorkItem != null)
            {
                AlertLog objLog = Prirador.SharePoint.AlertWebPart.SerializeHelper.JSDeserialize<AlertLog>(GetLogJSON(objWorkItem));
                if (objLog == null) objLog = new AlertLog();

                switch (jinLogType)
                {
                    case AlertLogType.LastResult:
                    case AlertLogType.NoActions:
                        // NoActions skips the result text and the date stamp but still rebuilds
                        // the status column below.
                        if (jinLogType != AlertLogType.NoActions)
                        {
                            if (!string.IsNullOrEmpty(soMessage))
                                objLog.LastResult = soMessage;
                            // The last run date column is stamped only when the success flag is
                            // false and the message does not contain "No actions".
                            if (!BIsSuccess && !soMessage.Contains("No actions")) objWorkItem[ConfigList.LastRunDateColumnId] = DateTime.Now;
                        }
                        string Extendedlogs = string.Empty;
                        // Each line ends with the HTML character reference for a carriage return
                        // followed by a newline.
                        Extendedlogs += "&#013;" + "\n" + "Server: " + objLog.Server + "&#013;" + "\n";
                        Extendedlogs += "Last Error: " + objLog.LastError + "&#013;" + "\n";
                        Extendedlogs += "Last Save: " + objLog.LastSave + "&#013;" + "\n";
                        Extendedlogs += "Last Message: " + objLog.LastMessage + "&#013;" + "\n";
                        Extendedlogs += "Last Notification: " + objLog.LastNotification + "&#013;" + "\n";
                        Extendedlogs += "Last Runs: " + "\n" + String.Join<string>(" &#013;" + "\n", objLog.Runs.ToArray());
                        // LastResult is used as the format string, and its {0} placeholder
                        // receives the extended log text built above.
                        objWorkItem[ConfigList.LastRunStatusColumnId] = string.Format(objLog.LastResult, Extendedlogs);
                        break;
                    case AlertLogType.LastError:
                        // The timestamp comes first: the format "{1}: {0}" puts DateTime.Now
                        // before the message.
                        objLog.LastError = string.Format("{1}: {0}", soMessage, DateTime.Now);
                        break;
                    case AlertLogType.LastNotification:
                        objLog.LastNotification = string.Format("{0}: {1}", DateTime.Now, soMessage);
                        break;
                    case AlertLogType.LastSave:
                        objLog.LastSave = string.Format("{0}", DateTime.Now);
                        break;
                    case AlertLogType.LastMessage:
                        objLog.LastMessage = string.Format("{1}: {0}", soMessage, DateTime.Now);
                        break;
                    case AlertLogType.Runs:
                        if (objLog.Runs == null) objLog.Runs = new List<string>();
                        objLog.Runs.Add(soMessage);
                        // Keeps only the newest 12 runs. For example, 13 entries give Skip(1),
                        // which drops the oldest.
                        objLog.Runs = objLog.Runs.Skip(Math.Max(0, objLog.Runs.Count() - 12)).ToList();
                        break;
                    case AlertLogType.Server:
                        // The server name is appended only when it is not already the last entry,
                        // so repeated runs on the same server add nothing.
                        if (String.IsNullOrEmpty(objLog.Server) || !objLog.Server.EndsWith(soMessage + ";"))
                        {
                            objLog.Server = objLog.Server + soMessage + ";";
                        }
                        // Past 50 characters, the first 10 characters are cut off, which can split
                        // a server name.
                        if (objLog.Server.Length > 50)
                        {
                            objLog.Server = objLog.Server.Substring(10);
                        }
                        break;
                    case AlertLogType.AlertFinished:
                    case AlertLogType.AlertStarted:
                    case AlertLogType.ConfigLoaded:
                    case AlertLogType.DefinitionStarted:
                    // These marker types return without writing anything back.
                    default:
                        return;
                }

                SaveLogJSON(objWorkItem, Prirador.SharePoint.AlertWebPart.SerializeHelper.JSSerialize(objLog));
            }
        }

        internal static string GetLogJSON(SPListItem objWorkItem)
        {
            // The log lives as JSON in the item property named "alertLogInfoPropName".
            return objWorkItem.GetItemProp<string>("alertLogInfoPropName");
        }

        /// <summary>
        /// Writes to the current work item. A failed write is swallowed, so the previous stored log
        /// stays in place and the job continues.
        /// </summary>
        internal static void SaveLogJSON(string soJson)
        {
            try
            {
                objCurWorkItem.SetItemProp<string>("alertLogInfoPropName", soJson, true);
            }
            catch (Exception ex)
            {
                // NOTHING !!
            }
        }

        /// <summary>
        /// Same as the overload above, but targets the given item instead of the current work item.
        /// </summary>
        internal static void SaveLogJSON(SPListItem objWorkItem, string soJson)
        {
            try
            {
                objWorkItem.SetItemProp("alertLogInfoPropName", soJson, true);
            }
            catch (Exception ex)
            {
                // NOTHING !!
            }
        }
    }
}
