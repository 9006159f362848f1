/*
 * Holds two helpers for the Gantt view. The first maps numeric locale ids to culture name strings
 * and picks a long date pattern; the second is a settings object describing which view and fields
 * feed the chart. LocaleHelper fills its table once in the static constructor and afterwards only
 * reads it, so every call sees the same entries. DataSourceConfig is a plain property bag: apart
 * from a few defaults set in its constructor, it stores whatever callers assign, with no
 * validation or change notification.
 */
namespace Prirador.SharePoint.GanttView
{ using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Prirador.SharePoint.GanttView.Filters;

    internal static class LocaleHelper
    {

        /// <summary>
        /// Maps a locale id to a culture name. It is filled only by the static constructor and read
        /// only by GetCultureName.
        /// </summary>
        private static Dictionary<int, string> cultureNames;

        /// <summary>
        /// Runs once, before the first use of LocaleHelper. Dictionary.Add throws on a repeated
        /// key, so adding an id that is already listed would make the type fail to initialize.
        /// Every later call would then throw TypeInitializationException.
        /// </summary>
        static LocaleHelper()
        {
            cultureNames = new Dictionary<int, string>();
            cultureNames.Add(127, "");
            // Most languages appear as a pair: a neutral name such as af, followed by
            // region-specific names such as af-ZA.
            cultureNames.Add(0x36, "af");
            cultureNames.Add(0x436, "af-ZA");
            cultureNames.Add(0x1c, "sq");
            cultureNames.Add(0x41c, "sq-AL");
            // Lookup needs the exact key, so ar-EG is found only by 0xc01 and never by the
            // language-only key 1 that maps to ar.
            cultureNames.Add(1, "ar");
            cultureNames.Add(0x1401, "ar-DZ");	// Arabic (Algeria) 
            cultureNames.Add(0x3c01, "ar-BH");
            cultureNames.Add(0xc01, "ar-EG");	// Arabic (Egypt) 
            cultureNames.Add(0x801, "ar-IQ");
            cultureNames.Add(0x2c01, "ar-JO");	// Arabic (Jordan) 
            cultureNames.Add(0x3401, "ar-KW");
            cultureNames.Add(0x3001, "ar-LB");
            cultureNames.Add(0x1001, "ar-LY");
            cultureNames.Add(0x1801, "ar-MA");
            cultureNames.Add(0x2001, "ar-OM");
            cultureNames.Add(0x4001, "ar-QA");
            cultureNames.Add(0x401, "ar-SA");	// Arabic (Saudi Arabia) 
            cultureNames.Add(0x2801, "ar-SY");
            cultureNames.Add(0x1c01, "ar-TN");
            cultureNames.Add(0x3801, "ar-AE");
            cultureNames.Add(0x2401, "ar-YE");
            cultureNames.Add(0x2b, "hy");
            cultureNames.Add(0x42b, "hy-AM");
            cultureNames.Add(0x2c, "az");
            // Some names carry a script part, as in az-Cyrl-AZ and az-Latn-AZ, so a name can have
            // three parts rather than two.
            cultureNames.Add(0x82c, "az-Cyrl-AZ");
            cultureNames.Add(0x42c, "az-Latn-AZ");
            cultureNames.Add(0x2d, "eu");
            cultureNames.Add(0x42d, "eu-ES");
            cultureNames.Add(0x23, "be");
            cultureNames.Add(0x423, "be-BY");
            cultureNames.Add(2, "bg");
            cultureNames.Add(0x402, "bg-BG");
            cultureNames.Add(3, "ca");
            cultureNames.Add(0x403, "ca-ES");
            cultureNames.Add(0xc04, "zh-HK");
            cultureNames.Add(0x1404, "zh-MO");
            cultureNames.Add(0x804, "zh-CN");
            // Chinese has no bare zh entry; its neutral names are the script forms zh-Hans and
            // zh-Hant.
            cultureNames.Add(4, "zh-Hans");
            cultureNames.Add(0x1004, "zh-SG");
            cultureNames.Add(0x404, "zh-TW");
            cultureNames.Add(0x7c04, "zh-Hant");
            cultureNames.Add(0x1a, "hr");
            cultureNames.Add(0x41a, "hr-HR");
            cultureNames.Add(5, "cs");
            cultureNames.Add(0x405, "cs-CZ");
            cultureNames.Add(6, "da");
            cultureNames.Add(0x406, "da-DK");
            cultureNames.Add(0x65, "dv");
            cultureNames.Add(0x465, "dv-MV");
            cultureNames.Add(0x13, "nl");
            cultureNames.Add(0x813, "nl-BE");
            cultureNames.Add(0x413, "nl-NL");
            cultureNames.Add(9, "en");
            cultureNames.Add(0xc09, "en-AU");	// English (Australia) 
            cultureNames.Add(0x2809, "en-BZ");	// English (Belize) 
            cultureNames.Add(0x1009, "en-CA");	// English (Canada) 
            cultureNames.Add(0x2409, "en-029");	// English (Caribbean) 
            cultureNames.Add(0x1809, "en-IE");	// English (Ireland) 
            cultureNames.Add(0x2009, "en-JM");	// English (Jamaica) 
            cultureNames.Add(0x1409, "en-NZ");	// English (New Zealand) 
            cultureNames.Add(0x3409, "en-PH");	// English (Republic of the Philippines) 
            cultureNames.Add(0x1c09, "en-ZA");	// English (South Africa) 
            cultureNames.Add(0x2c09, "en-TT");	// English (Trinidad and Tobago) 
            cultureNames.Add(0x809, "en-GB");	// English (United Kingdom) 
            cultureNames.Add(0x409, "en-US");	// English (United States) 
            cultureNames.Add(0x3009, "en-ZW");	// English (Zimbabwe) 
            cultureNames.Add(0x25, "et");
            cultureNames.Add(0x425, "et-EE");
            cultureNames.Add(0x38, "fo");
            cultureNames.Add(0x438, "fo-FO");
            cultureNames.Add(0x29, "fa");
            cultureNames.Add(0x429, "fa-IR");
            cultureNames.Add(11, "fi");
            cultureNames.Add(0x40b, "fi-FI");
            cultureNames.Add(12, "fr");
            cultureNames.Add(0x80c, "fr-BE");
            cultureNames.Add(0xc0c, "fr-CA");
            cultureNames.Add(0x40c, "fr-FR");
            cultureNames.Add(0x140c, "fr-LU");
            cultureNames.Add(0x180c, "fr-MC");
            cultureNames.Add(0x100c, "fr-CH");
            cultureNames.Add(0x56, "gl");
            cultureNames.Add(0x456, "gl-ES");
            cultureNames.Add(0x37, "ka");
            cultureNames.Add(0x437, "ka-GE");
            cultureNames.Add(7, "de");
            cultureNames.Add(0xc07, "de-AT");
            cultureNames.Add(0x407, "de-DE");
            cultureNames.Add(0x1407, "de-LI");
            cultureNames.Add(0x1007, "de-LU");
            cultureNames.Add(0x807, "de-CH");
            cultureNames.Add(8, "el");
            cultureNames.Add(0x408, "el-GR");
            cultureNames.Add(0x47, "gu");
            cultureNames.Add(0x447, "gu-IN");
            cultureNames.Add(13, "he");
            cultureNames.Add(0x40d, "he-IL");
            cultureNames.Add(0x39, "hi");
            cultureNames.Add(0x439, "hi-IN");
            cultureNames.Add(14, "hu");
            cultureNames.Add(0x40e, "hu-HU");
            cultureNames.Add(15, "is");
            cultureNames.Add(0x40f, "is-IS");
            cultureNames.Add(0x21, "id");
            cultureNames.Add(0x421, "id-ID");
            cultureNames.Add(0x10, "it");
            cultureNames.Add(0x410, "it-IT");
            cultureNames.Add(0x810, "it-CH");
            cultureNames.Add(0x11, "ja");
            cultureNames.Add(0x411, "ja-JP");
            cultureNames.Add(0x4b, "kn");
            cultureNames.Add(0x44b, "kn-IN");
            cultureNames.Add(0x3f, "kk");
            cultureNames.Add(0x43f, "kk-KZ");
            cultureNames.Add(0x57, "kok");
            cultureNames.Add(0x457, "kok-IN");
            cultureNames.Add(0x12, "ko");
            cultureNames.Add(0x412, "ko-KR");
            cultureNames.Add(0x40, "ky");
            cultureNames.Add(0x440, "ky-KG");
            cultureNames.Add(0x26, "lv");
            cultureNames.Add(0x426, "lv-LV");
            cultureNames.Add(0x27, "lt");
            cultureNames.Add(0x427, "lt-LT");
            cultureNames.Add(0x2f, "mk");
            cultureNames.Add(0x42f, "mk-MK");
            cultureNames.Add(0x3e, "ms");
            cultureNames.Add(0x83e, "ms-BN");
            cultureNames.Add(0x43e, "ms-MY");
            cultureNames.Add(0x4e, "mr");
            cultureNames.Add(0x44e, "mr-IN");
            cultureNames.Add(0x50, "mn");
            cultureNames.Add(0x450, "mn-MN");
            cultureNames.Add(20, "no");
            // The neutral name no sits beside the specific names nb-NO and nn-NO, whose language
            // part differs from it.
            cultureNames.Add(0x414, "nb-NO");
            cultureNames.Add(0x814, "nn-NO");
            cultureNames.Add(0x15, "pl");
            cultureNames.Add(0x415, "pl-PL");
            cultureNames.Add(0x16, "pt");
            cultureNames.Add(0x416, "pt-BR");
            cultureNames.Add(0x816, "pt-PT");
            cultureNames.Add(0x46, "pa");
            cultureNames.Add(0x446, "pa-IN");
            cultureNames.Add(0x18, "ro");
            cultureNames.Add(0x418, "ro-RO");
            cultureNames.Add(0x19, "ru");
            cultureNames.Add(0x419, "ru-RU");
            cultureNames.Add(0x4f, "sa");
            cultureNames.Add(0x44f, "sa-IN");
            cultureNames.Add(0xc1a, "sr-Cyrl-CS");
            cultureNames.Add(0x81a, "sr-Latn-CS");
            cultureNames.Add(0x1b, "sk");
            cultureNames.Add(0x41b, "sk-SK");
            cultureNames.Add(0x24, "sl");
            cultureNames.Add(0x424, "sl-SI");
            cultureNames.Add(10, "es");
            cultureNames.Add(0x2c0a, "es-AR");	// Spanish (Argentina) 
            cultureNames.Add(0x400a, "es-BO");	// Spanish (Bolivia) 
            cultureNames.Add(0x340a, "es-CL");	// Spanish (Chile) 
            cultureNames.Add(0x240a, "es-CO");	// Spanish (Colombia) 
            cultureNames.Add(0x140a, "es-CR");	// Spanish (Costa Rica) 
            cultureNames.Add(0x1c0a, "es-DO");	// Spanish (Dominican Republic) 
            cultureNames.Add(0x300a, "es-EC");	// Spanish (Ecuador) 
            cultureNames.Add(0x440a, "es-SV");	// Spanish (El Salvador) 
            cultureNames.Add(0x100a, "es-GT");	// Spanish (Guatemala) 
            cultureNames.Add(0x480a, "es-HN");	// Spanish (Honduras) 
            cultureNames.Add(0x80a, "es-MX");
            cultureNames.Add(0x4c0a, "es-NI");	// Spanish (Nicaragua) 
            cultureNames.Add(0x180a, "es-PA");	// Spanish (Panama) 
            cultureNames.Add(0x3c0a, "es-PY");	// Spanish (Paraguay) 
            cultureNames.Add(0x280a, "es-PE");	// Spanish (Peru) 
            cultureNames.Add(0x500a, "es-PR");	// Spanish (Puerto Rico) 
            cultureNames.Add(0xc0a, "es-ES");
            // Names are returned exactly as stored, so a caller splitting es-ES_tradnl on the
            // hyphen gets ES_tradnl as the region part.
            cultureNames.Add(0x40a, "es-ES_tradnl");
            cultureNames.Add(0x380a, "es-UY");	// Spanish (Uruguay) 
            cultureNames.Add(0x200a, "es-VE");
            cultureNames.Add(0x41, "sw");
            cultureNames.Add(0x441, "sw-KE");
            cultureNames.Add(0x1d, "sv");
            cultureNames.Add(0x81d, "sv-FI");
            cultureNames.Add(0x41d, "sv-SE");
            cultureNames.Add(90, "syr");
            cultureNames.Add(0x45a, "syr-SY");
            cultureNames.Add(0x49, "ta");
            cultureNames.Add(0x449, "ta-IN");
            cultureNames.Add(0x44, "tt");
            cultureNames.Add(0x444, "tt-RU");
            cultureNames.Add(0x4a, "te");
            cultureNames.Add(0x44a, "te-IN");
            cultureNames.Add(30, "th");
            cultureNames.Add(0x41e, "th-TH");
            cultureNames.Add(0x1f, "tr");
            cultureNames.Add(0x41f, "tr-TR");
            cultureNames.Add(0x22, "uk");
            cultureNames.Add(0x422, "uk-UA");
            cultureNames.Add(0x20, "ur");
            cultureNames.Add(0x420, "ur-PK");
            cultureNames.Add(0x43, "uz");
            cultureNames.Add(0x843, "uz-Cyrl-UZ");
            cultureNames.Add(0x443, "uz-Latn-UZ");
            cultureNames.Add(0x2a, "vi");
            cultureNames.Add(0x42a, "vi-VN");
        }

        /// <summary>
        /// Returns the mapped name, or String.Empty when the id is not in the table, and never
        /// throws for an unknown id. For example, 0x409 gives en-US and 0x9999 gives String.Empty.
        /// </summary>
        public static string GetCultureName(int lcid)
        {
            string name;
            if (cultureNames.TryGetValue(lcid, out name))
                return name;
            return String.Empty;
        }

        /// <summary>
        /// Uses the current UI culture, not the formatting culture. Names starting with en-, such
        /// as en-GB, get a fixed pattern of full month name, two-digit day and four-digit year, so
        /// every English region shows the same order. Any other name, including neutral en with no
        /// hyphen, gets the standard D specifier and that culture's own long date form.
        /// </summary>
        public static string GetLongDateFormat()
        {
            if(System.Threading.Thread.CurrentThread.CurrentUICulture.Name.StartsWith("en-"))
                return "MMMM dd, yyyy";
            return "D";
        }
    }
/// <summary>
/// Settings for one Gantt data source: the chosen view, the field names mapped to task start, end,
/// progress, name, parent and so on, display options and form URLs. Callers read and write the
/// properties directly. Nothing here checks that field names exist or that values fit together.
/// </summary>
public class DataSourceConfig
    {
        private string viewId;
        private string viewName;
        private bool userCanChangeView;
        private int permissions;
        private bool isReadOnly;

        /// <summary>
        /// The column and color coding collections start as empty lists, so callers can add to them
        /// without a null check. Views, GroupBy1, GroupBy2 and all strings start null until set.
        /// </summary>
        public DataSourceConfig()
        {
            SelectedColumns = new System.Collections.Generic.List<TaskColumnInfo>();
            // Two columns start frozen unless a caller sets another count.
            FrozenColumnCount = 2;
            // Folders count as parent tasks by default; the other bool settings start false.
            FolderIsParentTask = true;
            ColorCodings = new System.Collections.Generic.List<ColorCodingInfo>();
        }

        /// <summary>
        /// ViewId and the four properties after it keep explicit backing fields, but they only
        /// store and return them, behaving like the automatic properties below.
        /// </summary>
        public string ViewId
        {
            get
            {
                return viewId;
            }
            set
            {
                viewId = value;
            }
        }
        public string ViewName
        {
            get
            {
                return viewName;
            }
            set
            {
                viewName = value;
            }
        }
        public bool UserCanChangeView
        {
            get
            {
                return userCanChangeView;
            }
            set
            {
                userCanChangeView = value;
            }
        }
        /// <summary>
        /// Stored as a raw int; nothing here interprets its bits or checks its range.
        /// </summary>
        public int Permissions
        {
            get
            {
                return permissions;
            }
            set
            {
                permissions = value;
            }
        }
        public bool IsReadOnly
        {
            get
            {
                return isReadOnly;
            }
            set
            {
                isReadOnly = value;
            }
        }
        /// <summary>
        /// Each of these field-name strings starts null and is stored exactly as assigned.
        /// </summary>
        public string StartDateFieldName { get; set; }
        public string EndDateFieldName { get; set; }
        public string PercentCompletedFieldName { get; set; }
        public string TaskNameFieldName { get; set; }
        public string TaksDescriptionFieldName { get; set; }
        public string ParentTaskFieldName { get; set; }
        public string PredecessorTaskFieldName { get; set; }
        public string ResourceFieldName { get; set; }
        /// <summary>
        /// Not checked against SelectedColumns, so a count larger than that list is stored as
        /// given.
        /// </summary>
        public int FrozenColumnCount { get; set; }
        /// <summary>
        /// A settable List, so a caller may replace it or change it in place; either change is seen
        /// by anyone holding this object.
        /// </summary>
        public List<TaskColumnInfo> SelectedColumns { get; set; }
        public List<ViewInfo> Views { get; set; }
        /// <summary>
        /// Two grouping levels, both null until assigned.
        /// </summary>
        public GroupColumnInfo GroupBy1 { get; set; }
        public GroupColumnInfo GroupBy2 { get; set; }
        public string AttachmentsFieldName { get; set; }
        public bool AutoCalculateSummaryTaskProgress { get; set; }
        /// <summary>
        /// Int settings such as NewFormMode, Version and DefaultTaskDuration start at zero and have
        /// no range check here.
        /// </summary>
        public int NewFormMode { get; set; }
        public string NewFormSchema { get; set; }
        public string DefaultValues { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// Starts true from the constructor, unlike the other bool settings.
        /// </summary>
        public bool FolderIsParentTask { get; set; }
        public bool TitleAsLink { get; set; }
        public string DispFormUrl { get; set; }
        public string EditFormUrl { get; set; }
        public string NewFormUrl { get; set; }
        public bool ShowEmptyDateTask { get; set; }
        /// <summary>
        /// Setting this replaces the list created by the constructor; null is accepted.
        /// </summary>
        public List<ColorCodingInfo> ColorCodings { get; set; }
        public int DefaultTaskDuration { get; set; }
        public bool EnforcePredecessorDependencies { get; set; }
        public bool ShowOutlineNumber { get; set; }
        /// <summary>
        /// Like the other field-name strings, it starts null until a caller assigns it.
        /// </summary>
        public string TaskIndexFieldName { get; set; }
    }
}
