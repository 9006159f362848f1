using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.ComponentModel;

namespace Prirador.SharePoint.GanttView
{
    [GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCode()]
    public partial class TextResources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;
        public TextResources()
        {
        }
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    ResourceManager temp = new ResourceManager("Prirador.SharePoint.GanttView.TextResources", typeof(TextResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
        public static string actionsMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("actionsMenuItem_Header", resourceCulture);
            }
        }
        public static string addMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("addMenuItem_Header", resourceCulture);
            }
        }
        public static string CancelButton
        {
            get
            {
                return ResourceManager.GetString("CancelButton", resourceCulture);
            }
        }
        public static string Choice_SpecifyYourOwnValue
        {
            get
            {
                return ResourceManager.GetString("Choice_SpecifyYourOwnValue", resourceCulture);
            }
        }
        public static string ConvertToMilestoneString
        {
            get
            {
                return ResourceManager.GetString("ConvertToMilestoneString", resourceCulture);
            }
        }
        public static string ConvertToNormalTaskString
        {
            get
            {
                return ResourceManager.GetString("ConvertToNormalTaskString", resourceCulture);
            }
        }
        public static string daysViewMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("daysViewMenuItem_Header", resourceCulture);
            }
        }
        public static string deleteMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("deleteMenuItem_Header", resourceCulture);
            }
        }
        public static string deleteMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("deleteMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string DeleteTaskString
        {
            get
            {
                return ResourceManager.GetString("DeleteTaskString", resourceCulture);
            }
        }
        public static string DeleteTaskWarning_Text
        {
            get
            {
                return ResourceManager.GetString("DeleteTaskWarning_Text", resourceCulture);
            }
        }
        public static string DurationString
        {
            get
            {
                return ResourceManager.GetString("DurationString", resourceCulture);
            }
        }
        public static string editTaskActionMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("editTaskActionMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string EditTaskString
        {
            get
            {
                return ResourceManager.GetString("EditTaskString", resourceCulture);
            }
        }
        public static string EffortString
        {
            get
            {
                return ResourceManager.GetString("EffortString", resourceCulture);
            }
        }
        public static string EndTimeString
        {
            get
            {
                return ResourceManager.GetString("EndTimeString", resourceCulture);
            }
        }
        public static string filterDlg_AddNewFilterButton
        {
            get
            {
                return ResourceManager.GetString("filterDlg_AddNewFilterButton", resourceCulture);
            }
        }
        public static string filterDlg_InvalidFilterMsg
        {
            get
            {
                return ResourceManager.GetString("filterDlg_InvalidFilterMsg", resourceCulture);
            }
        }
        public static string filterDlg_OperatorHeader
        {
            get
            {
                return ResourceManager.GetString("filterDlg_OperatorHeader", resourceCulture);
            }
        }
        public static string filterDlg_PropertyHeader
        {
            get
            {
                return ResourceManager.GetString("filterDlg_PropertyHeader", resourceCulture);
            }
        }
        public static string filterDlg_RemoveHeader
        {
            get
            {
                return ResourceManager.GetString("filterDlg_RemoveHeader", resourceCulture);
            }
        }
        public static string filterDlg_ValueHeader
        {
            get
            {
                return ResourceManager.GetString("filterDlg_ValueHeader", resourceCulture);
            }
        }
        public static string FilterPanel_AdvancedFilter_Text
        {
            get
            {
                return ResourceManager.GetString("FilterPanel_AdvancedFilter_Text", resourceCulture);
            }
        }
        public static string filterPanel_ClosePanelButton_ToolTip
        {
            get
            {
                return ResourceManager.GetString("filterPanel_ClosePanelButton_ToolTip", resourceCulture);
            }
        }
        public static string filterPanel_Edit
        {
            get
            {
                return ResourceManager.GetString("filterPanel_Edit", resourceCulture);
            }
        }
        public static string filterPanel_EnableCheckBox_ToolTip
        {
            get
            {
                return ResourceManager.GetString("filterPanel_EnableCheckBox_ToolTip", resourceCulture);
            }
        }
        public static string filterPanel_Find
        {
            get
            {
                return ResourceManager.GetString("filterPanel_Find", resourceCulture);
            }
        }
        public static string FilterPanel_SimpleFilter_Text
        {
            get
            {
                return ResourceManager.GetString("FilterPanel_SimpleFilter_Text", resourceCulture);
            }
        }
        public static string FilterPanlem_CustomFilterPanel_Tooltip
        {
            get
            {
                return ResourceManager.GetString("FilterPanlem_CustomFilterPanel_Tooltip", resourceCulture);
            }
        }
        public static string FinishString
        {
            get
            {
                return ResourceManager.GetString("FinishString", resourceCulture);
            }
        }
        public static string FinishToFinishLinkString
        {
            get
            {
                return ResourceManager.GetString("FinishToFinishLinkString", resourceCulture);
            }
        }
        public static string FinishToStartLinkString
        {
            get
            {
                return ResourceManager.GetString("FinishToStartLinkString", resourceCulture);
            }
        }
        public static string FromFinishOfString
        {
            get
            {
                return ResourceManager.GetString("FromFinishOfString", resourceCulture);
            }
        }
        public static string FromString
        {
            get
            {
                return ResourceManager.GetString("FromString", resourceCulture);
            }
        }
        public static string fullScreenMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("fullScreenMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string gotoTaskActionMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("gotoTaskActionMenuItem_Header", resourceCulture);
            }
        }
        public static string gotoTaskActionMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("gotoTaskActionMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string GroupByString
        {
            get
            {
                return ResourceManager.GetString("GroupByString", resourceCulture);
            }
        }
        public static string halfYears_H1Char
        {
            get
            {
                return ResourceManager.GetString("halfYears_H1Char", resourceCulture);
            }
        }
        public static string halfYears_H2Char
        {
            get
            {
                return ResourceManager.GetString("halfYears_H2Char", resourceCulture);
            }
        }
        public static string halfYearsViewMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("halfYearsViewMenuItem_Header", resourceCulture);
            }
        }
        public static string hoursViewMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("hoursViewMenuItem_Header", resourceCulture);
            }
        }
        public static string IDString
        {
            get
            {
                return ResourceManager.GetString("IDString", resourceCulture);
            }
        }
        public static string IndentString
        {
            get
            {
                return ResourceManager.GetString("IndentString", resourceCulture);
            }
        }
        public static string indentTaskActionMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("indentTaskActionMenuItem_Header", resourceCulture);
            }
        }
        public static string indentTaskActionMenuItem_TootTip
        {
            get
            {
                return ResourceManager.GetString("indentTaskActionMenuItem_TootTip", resourceCulture);
            }
        }
        public static string InsertTaskString
        {
            get
            {
                return ResourceManager.GetString("InsertTaskString", resourceCulture);
            }
        }
        public static string LagString
        {
            get
            {
                return ResourceManager.GetString("LagString", resourceCulture);
            }
        }
        public static string Loading
        {
            get
            {
                return ResourceManager.GetString("Loading", resourceCulture);
            }
        }
        public static string main_Creating
        {
            get
            {
                return ResourceManager.GetString("main_Creating", resourceCulture);
            }
        }
        public static string main_Deleting
        {
            get
            {
                return ResourceManager.GetString("main_Deleting", resourceCulture);
            }
        }
        public static string main_Loading
        {
            get
            {
                return ResourceManager.GetString("main_Loading", resourceCulture);
            }
        }
        public static string main_LoadingResources
        {
            get
            {
                return ResourceManager.GetString("main_LoadingResources", resourceCulture);
            }
        }
        public static string main_Printing
        {
            get
            {
                return ResourceManager.GetString("main_Printing", resourceCulture);
            }
        }
        public static string MilestoneString
        {
            get
            {
                return ResourceManager.GetString("MilestoneString", resourceCulture);
            }
        }
        public static string monthsViewMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("monthsViewMenuItem_Header", resourceCulture);
            }
        }
        public static string NameString
        {
            get
            {
                return ResourceManager.GetString("NameString", resourceCulture);
            }
        }
        public static string NewChildTaskString
        {
            get
            {
                return ResourceManager.GetString("NewChildTaskString", resourceCulture);
            }
        }
        public static string NewTaskString
        {
            get
            {
                return ResourceManager.GetString("NewTaskString", resourceCulture);
            }
        }
        public static string NotSetValue
        {
            get
            {
                return ResourceManager.GetString("NotSetValue", resourceCulture);
            }
        }
        public static string OKButton
        {
            get
            {
                return ResourceManager.GetString("OKButton", resourceCulture);
            }
        }
        public static string operatorContainsName
        {
            get
            {
                return ResourceManager.GetString("operatorContainsName", resourceCulture);
            }
        }
        public static string operatorEndsWithName
        {
            get
            {
                return ResourceManager.GetString("operatorEndsWithName", resourceCulture);
            }
        }
        public static string operatorStartsWithName
        {
            get
            {
                return ResourceManager.GetString("operatorStartsWithName", resourceCulture);
            }
        }
        public static string OutdentString
        {
            get
            {
                return ResourceManager.GetString("OutdentString", resourceCulture);
            }
        }
        public static string outdentTaskActionMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("outdentTaskActionMenuItem_Header", resourceCulture);
            }
        }
        public static string outdentTaskActionMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("outdentTaskActionMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem_Header", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem1_Header
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem1_Header", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem1_ToolTip
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem1_ToolTip", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem2_Header
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem2_Header", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem2_ToolTip
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem2_ToolTip", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem3_Header
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem3_Header", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem3_ToolTip
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem3_ToolTip", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem4_Header
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem4_Header", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem4_ToolTip
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem4_ToolTip", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem5_Header
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem5_Header", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem5_ToolTip
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem5_ToolTip", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem6_Header
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem6_Header", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem6_ToolTip
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem6_ToolTip", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem7_Header
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem7_Header", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem7_ToolTip
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem7_ToolTip", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem8_Header
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem8_Header", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem8_ToolTip
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem8_ToolTip", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem9_Header
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem9_Header", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItem9_ToolTip
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItem9_ToolTip", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItemAll_Header
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItemAll_Header", resourceCulture);
            }
        }
        public static string outlineTaskActionMenuItemAll_ToolTip
        {
            get
            {
                return ResourceManager.GetString("outlineTaskActionMenuItemAll_ToolTip", resourceCulture);
            }
        }
        public static string PleaseProvideCorrectFormatString
        {
            get
            {
                return ResourceManager.GetString("PleaseProvideCorrectFormatString", resourceCulture);
            }
        }
        public static string PredecessorsString
        {
            get
            {
                return ResourceManager.GetString("PredecessorsString", resourceCulture);
            }
        }
        public static string printAllMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("printAllMenuItem_Header", resourceCulture);
            }
        }
        public static string printAllMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("printAllMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string printChartMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("printChartMenuItem_Header", resourceCulture);
            }
        }
        public static string printChartMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("printChartMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string printMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("printMenuItem_Header", resourceCulture);
            }
        }
        public static string printTableMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("printTableMenuItem_Header", resourceCulture);
            }
        }
        public static string printTableMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("printTableMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string printViewMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("printViewMenuItem_Header", resourceCulture);
            }
        }
        public static string printViewMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("printViewMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string ProgressPercentString
        {
            get
            {
                return ResourceManager.GetString("ProgressPercentString", resourceCulture);
            }
        }
        public static string ProgressString
        {
            get
            {
                return ResourceManager.GetString("ProgressString", resourceCulture);
            }
        }
        public static string PropertyWindow_CancelButton_Content
        {
            get
            {
                return ResourceManager.GetString("PropertyWindow_CancelButton_Content", resourceCulture);
            }
        }
        public static string PropertyWindow_OKButton_Content
        {
            get
            {
                return ResourceManager.GetString("PropertyWindow_OKButton_Content", resourceCulture);
            }
        }
        public static string quarterDaysMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("quarterDaysMenuItem_Header", resourceCulture);
            }
        }
        public static string quartersViewMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("quartersViewMenuItem_Header", resourceCulture);
            }
        }
        public static string quaters_Char
        {
            get
            {
                return ResourceManager.GetString("quaters_Char", resourceCulture);
            }
        }
        public static string refreshMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("refreshMenuItem_Header", resourceCulture);
            }
        }
        public static string RequiredFieldToolTip
        {
            get
            {
                return ResourceManager.GetString("RequiredFieldToolTip", resourceCulture);
            }
        }
        public static string RequiredFieldWarning
        {
            get
            {
                return ResourceManager.GetString("RequiredFieldWarning", resourceCulture);
            }
        }
        public static string RequiredFieldWarningLabel
        {
            get
            {
                return ResourceManager.GetString("RequiredFieldWarningLabel", resourceCulture);
            }
        }
        public static string ResourcesString
        {
            get
            {
                return ResourceManager.GetString("ResourcesString", resourceCulture);
            }
        }
        public static string searchMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("searchMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string ShortDayString
        {
            get
            {
                return ResourceManager.GetString("ShortDayString", resourceCulture);
            }
        }
        public static string ShortHalfString
        {
            get
            {
                return ResourceManager.GetString("ShortHalfString", resourceCulture);
            }
        }
        public static string ShortHourString
        {
            get
            {
                return ResourceManager.GetString("ShortHourString", resourceCulture);
            }
        }
        public static string ShortMinuteString
        {
            get
            {
                return ResourceManager.GetString("ShortMinuteString", resourceCulture);
            }
        }
        public static string ShortMonthDayFormatString
        {
            get
            {
                return ResourceManager.GetString("ShortMonthDayFormatString", resourceCulture);
            }
        }
        public static string ShortQuarterString
        {
            get
            {
                return ResourceManager.GetString("ShortQuarterString", resourceCulture);
            }
        }
        public static string StartString
        {
            get
            {
                return ResourceManager.GetString("StartString", resourceCulture);
            }
        }
        public static string StartTimeString
        {
            get
            {
                return ResourceManager.GetString("StartTimeString", resourceCulture);
            }
        }
        public static string StartToFinishLinkString
        {
            get
            {
                return ResourceManager.GetString("StartToFinishLinkString", resourceCulture);
            }
        }
        public static string StartToStartLinkString
        {
            get
            {
                return ResourceManager.GetString("StartToStartLinkString", resourceCulture);
            }
        }
        public static string SummaryString
        {
            get
            {
                return ResourceManager.GetString("SummaryString", resourceCulture);
            }
        }
        public static string TaskLinkString
        {
            get
            {
                return ResourceManager.GetString("TaskLinkString", resourceCulture);
            }
        }
        public static string TaskString
        {
            get
            {
                return ResourceManager.GetString("TaskString", resourceCulture);
            }
        }
        public static string thirdsOfMonth_BeginChar
        {
            get
            {
                return ResourceManager.GetString("thirdsOfMonth_BeginChar", resourceCulture);
            }
        }
        public static string thirdsOfMonth_EndChar
        {
            get
            {
                return ResourceManager.GetString("thirdsOfMonth_EndChar", resourceCulture);
            }
        }
        public static string thirdsOfMonth_MiddleChar
        {
            get
            {
                return ResourceManager.GetString("thirdsOfMonth_MiddleChar", resourceCulture);
            }
        }
        public static string thirdsOfMonthsMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("thirdsOfMonthsMenuItem_Header", resourceCulture);
            }
        }
        public static string timescaleMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("timescaleMenuItem_Header", resourceCulture);
            }
        }
        public static string timescaleMenuItem_Tooltip
        {
            get
            {
                return ResourceManager.GetString("timescaleMenuItem_Tooltip", resourceCulture);
            }
        }
        public static string todayActionMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("todayActionMenuItem_Header", resourceCulture);
            }
        }
        public static string todayActionMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("todayActionMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string TodayString
        {
            get
            {
                return ResourceManager.GetString("TodayString", resourceCulture);
            }
        }
        public static string ToStartOfString
        {
            get
            {
                return ResourceManager.GetString("ToStartOfString", resourceCulture);
            }
        }
        public static string ToXString
        {
            get
            {
                return ResourceManager.GetString("ToXString", resourceCulture);
            }
        }
        public static string UrlPropertyControl_Description
        {
            get
            {
                return ResourceManager.GetString("UrlPropertyControl_Description", resourceCulture);
            }
        }
        public static string UrlPropertyControl_Url
        {
            get
            {
                return ResourceManager.GetString("UrlPropertyControl_Url", resourceCulture);
            }
        }
        public static string viewMenuItem_AllItems
        {
            get
            {
                return ResourceManager.GetString("viewMenuItem_AllItems", resourceCulture);
            }
        }
        public static string viewMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("viewMenuItem_Header", resourceCulture);
            }
        }
        public static string viewMenuItem_Tooltip
        {
            get
            {
                return ResourceManager.GetString("viewMenuItem_Tooltip", resourceCulture);
            }
        }
        public static string viewTaskActionMenuItem_ToolTip
        {
            get
            {
                return ResourceManager.GetString("viewTaskActionMenuItem_ToolTip", resourceCulture);
            }
        }
        public static string ViewTaskString
        {
            get
            {
                return ResourceManager.GetString("ViewTaskString", resourceCulture);
            }
        }
        public static string weeks_Char
        {
            get
            {
                return ResourceManager.GetString("weeks_Char", resourceCulture);
            }
        }
        public static string weeksTimescale_ToolTip
        {
            get
            {
                return ResourceManager.GetString("weeksTimescale_ToolTip", resourceCulture);
            }
        }
        public static string weeksViewMenuItem_Header
        {
            get
            {
                return ResourceManager.GetString("weeksViewMenuItem_Header", resourceCulture);
            }
        }
        public static string zoomSlider_ZoomIn_ToolTip
        {
            get
            {
                return ResourceManager.GetString("zoomSlider_ZoomIn_ToolTip", resourceCulture);
            }
        }
        public static string zoomSlider_ZoomOut_ToolTip
        {
            get
            {
                return ResourceManager.GetString("zoomSlider_ZoomOut_ToolTip", resourceCulture);
            }
        }
        public static string zoomSlider_ZoomSlider_ToolTip
        {
            get
            {
                return ResourceManager.GetString("zoomSlider_ZoomSlider_ToolTip", resourceCulture);
            }
        }
    }
}
