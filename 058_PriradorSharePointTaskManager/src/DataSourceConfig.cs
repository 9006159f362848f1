using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.TaskManager
{
    /// <summary>
    /// Holds the data source settings of the Gantt view.
    /// 
    /// To allow this class as Typeconverter, attributed this class with 
    /// "DataSourceConfigConverter".
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(DataSourceConfigConverter))]
    public class DataSourceConfig
    {
        /// <summary>
        /// These defaults are what a new config carries, and also what a deserialized one keeps for
        /// any member the JSON leaves out, since the deserializer constructs the object first.
        /// </summary>
        public DataSourceConfig()
        {
            SelectedColumns = new List<TaskColumnInfo>();
            // The first two columns stay fixed while the rest scroll.
            FrozenColumnCount = 2;
            UserCanChangeView = true;
            GroupBy1 = new GroupColumnInfo { Asc = true };
            GroupBy2 = new GroupColumnInfo { Asc = true };
            AutoCalculateSummaryTaskProgress = true;
            FolderIsParentTask = false;
            ColorCodings = new List<ColorCodingInfo>();
            // Default duration given to a new task; the unit is not set by this class.
            DefaultTaskDuration = 72;
            EnforcePredecessorDependencies = true;
        }

        /// <summary>
        /// Every public read/write property here goes into the JSON produced by Serialize, so
        /// renaming one changes the stored format and leaves older saved values unread for that
        /// member.
        /// </summary>
        public string ViewId { get; set; }

        public string ViewName { get; set; }

        public bool UserCanChangeView { get; set; }

        public int Permissions { get; set; }

        public bool IsReadOnly { get; set; }


        public string StartDateFieldName { get; set; }

        public string EndDateFieldName { get; set; }

        public string PercentCompletedFieldName { get; set; }

        public string TaskNameFieldName { get; set; }

        /// <summary>
        /// The misspelled name is part of the JSON key; correcting it would stop existing saved
        /// settings from filling this property.
        /// </summary>
        public string TaksDescriptionFieldName { get; set; }

        public string ParentTaskFieldName { get; set; }

        public string PredecessorTaskFieldName { get; set; }

        public string ResourceFieldName { get; set; }

        public int FrozenColumnCount { get; set; }

        public List<TaskColumnInfo> SelectedColumns { get; set; }
        /// <summary>
        /// Information about list views   
        /// </summary>
        public List<ViewInfo> Views { get; set; }

        /// <summary>
        /// Information about the column to be used to groupby the tasks
        /// </summary>
        public GroupColumnInfo GroupBy1 { get; set; }

        /// <summary>
        /// Information about the second column to be used to groupby the tasks
        /// </summary>
        public GroupColumnInfo GroupBy2 { get; set; }

        /// <summary>
        /// Attachments Field Name
        /// </summary>
        public string AttachmentsFieldName { get; set; }

        /// <summary>
        /// AutoCalculateSummaryTaskProgress
        /// </summary>
        public bool AutoCalculateSummaryTaskProgress { get; set; }

        /// <summary>
        /// New Form Mode
        /// </summary> 
        public int NewFormMode { get; set; }

        /// <summary>
        /// New Form Schema
        /// </summary> 
        public string NewFormSchema { get; set; }

        /// <summary>
        /// Default Values
        /// </summary> 
        public string DefaultValues { get; set; }

        /// <summary>
        /// Version
        /// </summary> 
        public int Version { get; set; }

        /// <summary>
        /// FolderIsParentTask
        /// </summary> 
        public bool FolderIsParentTask { get; set; }

        /// <summary>
        /// TitleAsLink
        /// </summary> 
        public bool TitleAsLink { get; set; }

        /// <summary>
        /// DispFormUrl
        /// </summary> 
        public string DispFormUrl { get; set; }

        /// <summary>
        /// EditFormUrl
        /// </summary> 
        public string EditFormUrl { get; set; }

        /// <summary>
        /// NewFormUrl
        /// </summary> 
        public string NewFormUrl { get; set; }

        /// <summary>
        /// ShowEmptyDateTask
        /// </summary> 
        public bool ShowEmptyDateTask { get; set; }

        /// <summary>
        /// ColorCodings
        /// </summary> 
        public List<ColorCodingInfo> ColorCodings { get; set; }

        /// <summary>
        /// DefaultTaskDuration
        /// </summary> 
        public int DefaultTaskDuration { get; set; }

        /// <summary>
        /// EnforcePredecessorDependencies
        /// </summary> 
        public bool EnforcePredecessorDependencies { get; set; }

        /// <summary>
        /// ShowOutlineNumber
        /// </summary> 
        public bool ShowOutlineNumber { get; set; }

        ///<summary>
        ///TaskIndexFieldName
        ///</summary>
        public string TaskIndexFieldName { get; set; }

        /// <summary>
        /// Convert the object instance to a JSON string
        /// </summary>
        /// <returns>A JSON string</returns>
        public string Serialize()
        {
            // JavaScriptSerializer has a default maximum JSON length, so very large configs can
            // fail to serialize or deserialize.
            JavaScriptSerializer js = new JavaScriptSerializer();
            return js.Serialize(this);
        }

        /// <summary>
        /// Convert the JSON string to it's object representation
        /// </summary>
        /// <param name="code">The JSON string</param>
        /// <returns>This object instance</returns>
        public static DataSourceConfig Deserialize(string code)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Returns null for a null or empty string and throws on malformed JSON.
            return js.Deserialize<DataSourceConfig>(code);
        }
    }

    /// <summary>
    /// Defines the Type Converter.
    /// 
    /// This acts on the class DataSourceConfig which has this converter bounded to it.
    /// </summary>
    public class DataSourceConfigConverter : TypeConverter
    {
        /// <summary>
        /// Returns whether this converter can convert an object of the given type to the type of this converter, using the specified context.
        /// Defined here to determine if generic code should be used for Type conversion or not.
        /// </summary> 
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Accepting strings is what allows a saved web part property to be turned back into a
            // DataSourceConfig through this converter.
            if (sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// Converts the given object to the type of this converter, using the specified context and culture information.
        /// Here the work is to convert the Javascript Serialization object into DataSourceConfig object and return the same.
        /// </summary> 
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                // Any string, including an empty one, goes to Deserialize, so an empty value
                // yields null rather than a default config.
                return DataSourceConfig.Deserialize((string)value);
            }
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// Converts the given value object to the specified type, using the specified context and culture information.
        /// Defined here to convert a DataSourceConfig object to its JSON string.
        /// </summary> 
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only a DataSourceConfig converted to string becomes JSON; other targets fall through
            // to the base TypeConverter, which throws for unsupported conversions.
            if (destinationType == typeof(string) && value is DataSourceConfig)
            {
                DataSourceConfig dsConfig = value as DataSourceConfig;
                return dsConfig.Serialize();
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
