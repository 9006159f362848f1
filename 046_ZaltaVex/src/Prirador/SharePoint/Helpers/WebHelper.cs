/*
 * Helpers for a workflow-monitor page. They turn settings objects into XML text and back, select
 * and sort items in web-form list controls, and create and fill a SharePoint report list.
 * GetReportList finds that list by title through ListExists, or builds it once with
 * GenerateReportList. The build adds four required number columns, a calculated Total, and four
 * calculated date columns that back the filtered views. AddReport then appends one item per run,
 * with counts taken from a ReportStatusCounter that callers fill one status id at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using System.IO;
using Microsoft.SharePoint;
using Prirador.SharePoint.WorkflowMonitor.Helpers;


namespace Prirador.SharePoint.Helpers
{
    public static class WebHelper
    {
        /// <summary>
        /// Display title used both to create the list and to find it again. ListExists compares it
        /// case-sensitively, so a list whose title differs in any character is not found.
        /// </summary>
        internal const string ReportListName = "Prirador Workflow Monitor Report List";
        internal const string ReportSettingsKey = "ReportIntervalKey";

        /// <summary>
        /// Returns an empty string for null, which SerializeFromString turns back into a fresh
        /// default instance rather than null. The serializer is built from the runtime type, so a
        /// derived instance is written with its own members.
        /// </summary>
        internal static string SerializeToString(object obj)
        {
            if (obj == null)
                return string.Empty;
            XmlSerializer formatter = new XmlSerializer(obj.GetType());

            using (StringWriter writer = new StringWriter())
            {
                formatter.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Reverses SerializeToString. Null or empty text yields new T(); any other text must be
        /// XML for T, or Deserialize throws InvalidOperationException.
        /// </summary>
        internal static T SerializeFromString<T>(string xml) where T : class, new()
        {
            if (string.IsNullOrEmpty(xml))
                return new T();

            XmlSerializer formatter = new XmlSerializer(typeof (T));

            using (StringReader reader = new StringReader(xml))
            {
                return (T) formatter.Deserialize(reader);
            }
        }

        /// <summary>
        /// Looks the item up by value or by text, as findBy chooses. When nothing matches, the
        /// current selection is left untouched; only on a match is the selection cleared, so that
        /// exactly this item ends up selected.
        /// </summary>
        internal static void SelectListControlItem(ListControl lc, string findText, TextValueEnum findBy)
        {
            ListItem li = null;

            if (findBy == TextValueEnum.Value)
                li = lc.Items.FindByValue(findText);
            else
                li = lc.Items.FindByText(findText);

            if (li == null)
                return;
            lc.ClearSelection();
            li.Selected = true;
        }
        /// <summary>
        /// Sorts the items by text, ignoring case, by copying them out, sorting them with
        /// ListItemComparer, clearing the control and re-adding them. Values and selected flags
        /// travel with the ListItem objects. An empty control is left as it is.
        /// </summary>
        internal static void SortDropDownList(DropDownList ddlList)
        {
            List<ListItem> lstItems = null;
            if (ddlList.Items.Count > 0)
            {
                lstItems = new List<ListItem>();
                foreach (ListItem li in ddlList.Items)
                    lstItems.Add(li);
                lstItems.Sort(new ListItemComparer());
                ddlList.Items.Clear();
                for (int i = 0; i < lstItems.Count; i++)
                    ddlList.Items.Add(lstItems[i]);
            }
        }

        
        
        /// <summary>
        /// Walks the web's lists by index and compares each Title ordinally and case-sensitively. A
        /// list whose Title access throws is logged with its ID and skipped, so one unreadable list
        /// does not end the search. Returns false when nothing matches.
        /// </summary>
        internal static bool ListExists(this SPWeb web, string listName)
        {
            SPListCollection lcL = web.Lists;

            for (int i = 0; i < lcL.Count; i++)
            {
                try
                {
                    if(lcL[i].Title.Equals(listName))
                        return true;
                }
                catch (Exception exp)
                {
                    LogHelper.WriteToLog("ListExists method: List ID - " + lcL[i].ID + " " + exp.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the report list and its views; GetReportList logs any exception thrown from here.
        /// Unsafe updates are switched on around the list and field changes.
        /// </summary>
        internal static SPList GenerateReportList(SPWeb web)
        {
            SPList latestReportList = null;

            web.AllowUnsafeUpdates = true;
            Guid listGuid = web.Lists.Add(ReportListName, string.Empty, SPListTemplateType.GenericList);
            latestReportList = web.Lists[listGuid];
            latestReportList.Hidden = false;

            SPFieldCollection fields = latestReportList.Fields;

            // Add returns each field's internal name, and those names are used below for the view
            // fields. The four count columns are added as required.
            string fieldInProgress = fields.Add("InProgress", SPFieldType.Number, true);
            string fieldErrorOccurred = fields.Add("ErrorOccurred", SPFieldType.Number, true);
            string fieldCanceled = fields.Add("Canceled", SPFieldType.Number, true);
            string fieldCompleted = fields.Add("Completed", SPFieldType.Number, true);
            string fieldTotal = fields.Add("Total", SPFieldType.Calculated, false);


            SPFieldCalculated t = fields.GetFieldByInternalName(fieldTotal) as SPFieldCalculated;
            // SharePoint formulas refer to columns by display name, so the formula names the four
            // count columns as they were titled above.
            t.Formula = "=Canceled+Completed+ErrorOccurred+InProgress";
            t.OutputType = SPFieldType.Number;
            t.ShowInViewForms = true; 
            t.Update();

            latestReportList.Update();

            // Each call adds a date column equal to Created plus N days, and the matching view
            // keeps rows where that column is today or later, so an item shows while it is at most
            // N days old. Example: with N = 2, an item created on the 10th gets the 12th, so "Last
            // 3 days" shows it on the 10th, 11th and 12th.
            string dateFilterTodayField = CreateDateFilterField(fields, "FilterToday", 0);
            string dateFilterLast3Field = CreateDateFilterField(fields, "FilterLast3", 2);
            string dateFilterLast7Field = CreateDateFilterField(fields, "FilterLast7", 6);
            string dateFilterLast61Field = CreateDateFilterField(fields, "FilterLast31", 31);

            latestReportList.Update();

            // The default view gets the four counts and Total, so the standard list page shows
            // them.
            SPView view = latestReportList.DefaultView;
            view.ViewFields.Add(latestReportList.Fields.GetFieldByInternalName(fieldInProgress));
            view.ViewFields.Add(latestReportList.Fields.GetFieldByInternalName(fieldErrorOccurred));
            view.ViewFields.Add(latestReportList.Fields.GetFieldByInternalName(fieldCanceled));
            view.ViewFields.Add(latestReportList.Fields.GetFieldByInternalName(fieldCompleted));
            view.ViewFields.Add(latestReportList.Fields.GetFieldByInternalName(fieldTotal));
            view.Update();

            // Title is looked up by its built-in ID to get its internal name, because the view
            // field list is built from internal names.
            string defaultTitleFieldName = latestReportList.Fields[SPBuiltInFieldId.Title].InternalName;

            StringCollection fieldInView = new StringCollection();
            fieldInView.Add(defaultTitleFieldName);
            fieldInView.Add(fieldInProgress);
            fieldInView.Add(fieldErrorOccurred);
            fieldInView.Add(fieldCanceled);
            fieldInView.Add(fieldCompleted);
            fieldInView.Add(fieldTotal);

            // The date filter columns are left out of fieldInView; they are used only by each
            // view's query.
            CreateDateFilterView(latestReportList, fieldInView, "Today", dateFilterTodayField);
            CreateDateFilterView(latestReportList, fieldInView, "Last 3 days", dateFilterLast3Field);
            CreateDateFilterView(latestReportList, fieldInView, "Last 7 days", dateFilterLast7Field);
            CreateDateFilterView(latestReportList, fieldInView, "Last month", dateFilterLast61Field);

            web.AllowUnsafeUpdates = false;

            return latestReportList;
        }



        /// <summary>
        /// Adds a paged view of the given columns, with a row limit of int.MaxValue and not made
        /// the default. Its query keeps items whose date column is on or after today.
        /// </summary>
        private static void CreateDateFilterView(SPList list, StringCollection collFieldsInView, 
            string viewTitle, string dateFilterInternalName)
        {
            string queryString = string.Format(
                "<Where>" +
                    "<Geq>" +
                        "<FieldRef Name=\"{0}\" />" +
                        "<Value Type=\"DateTime\">" +
                            "<Today />" +
                        "</Value>" +
                    "</Geq>" +
                "</Where>"
                , dateFilterInternalName);

            SPView viewToday = list.Views.Add(viewTitle, collFieldsInView, queryString, (uint)int.MaxValue, true, false);
            viewToday.Update();
        }

        /// <summary>
        /// Adds a calculated, date-only column whose formula is the Created column's display title
        /// plus dayAdd (for example "=Created + 6" when that title is Created). Returns the new
        /// column's internal name.
        /// </summary>
        private static string CreateDateFilterField(SPFieldCollection collFields, string filterFieldTitle, int dayAdd)
        {
            string fieldCreatedTitle = collFields[SPBuiltInFieldId.Created].Title;
            string fieldFilterToday = collFields.Add(filterFieldTitle, SPFieldType.Calculated, false);

            SPFieldCalculated t = collFields.GetFieldByInternalName(fieldFilterToday) as SPFieldCalculated;
            t.Formula = string.Format("={0} + {1}", fieldCreatedTitle, dayAdd);
            t.OutputType = SPFieldType.DateTime;
            t.DateFormat = SPDateTimeFieldFormatType.DateOnly;
            t.ShowInViewForms = true; 
            t.Update();
            return fieldFilterToday;
        }


        /// <summary>
        /// Returns the report list, creating it on first use. When creation throws, the exception
        /// is only logged and null is returned, so callers must check for null before calling
        /// AddReport.
        /// </summary>
        internal static SPList GetReportList(SPWeb web)
        {
            SPList latestReportList = null;

            if (web.ListExists(ReportListName))
            {
                latestReportList = web.Lists[ReportListName];
            }
            else
            {
                try
                {
                    latestReportList = GenerateReportList(web); 
                }
                catch (Exception exp)
                {
                    LogHelper.WriteToLog("GetReportList method: " + exp.Message);
                }
            }
            return latestReportList;
        }

        /// <summary>
        /// Appends one report item whose title carries the local time. Total is not written because
        /// it is calculated from the four counts.
        /// </summary>
        internal static void AddReport(SPList reportList, ReportStatusCounter rsCounter)
        {
            SPListItem newReportItem = reportList.Items.Add();

            newReportItem[SPBuiltInFieldId.Title] = string.Format("Report created: {0}", DateTime.Now.ToString());
            newReportItem["InProgress"] = rsCounter.InProgress;
            newReportItem["ErrorOccurred"] = rsCounter.ErrorOccurred;
            newReportItem["Completed"] = rsCounter.Completed;
            newReportItem["Canceled"] = rsCounter.Canceled;

            newReportItem.Update();
            reportList.Update(); 
        }
    }

    class ListItemComparer : IComparer<ListItem>
    {
        public int Compare(ListItem x, ListItem y)
        {
            CaseInsensitiveComparer ciComparer = new CaseInsensitiveComparer();
            return ciComparer.Compare(x.Text, y.Text);
        }
    }

    /// <summary>
    /// Mutable tally that ExecuteAutoterminate feeds one status id per workflow instance, before
    /// any termination.
    /// </summary>
    public class ReportStatusCounter
    {
        public int ErrorOccurred { get; set; }
        public int InProgress { get; set; }
        public int Canceled { get; set; }
        public int Completed { get; set; }

        /// <summary>
        /// Maps status ids 2 to 5 onto the four counters; any other id, such as 1 or 6, changes
        /// nothing.
        /// </summary>
        public void UpdateCounters(int statusId)
        {
            switch (statusId)
            {
                case 2:
                    this.InProgress++;
                    break;
                case 3:
                    this.ErrorOccurred++;
                    break;
                case 4:
                    this.Canceled++;
                    break;
                case 5:
                    this.Completed++;
                    break;
            }
        }
    }

}
