/*
 * Holds the settings for a task data source: the chosen view, the list fields for start, end,
 * progress, name, description and resource, the displayed and frozen columns, two grouping levels,
 * form settings and extra data sources. Instances travel as JSON text. Serialize and Deserialize
 * use JavaScriptSerializer, DataSourceConfigConverter calls them to go between the object and a
 * string, and DeepCopy makes an independent copy by the same round trip.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Script.Serialization;
using Prirador.ResourceUtilization;

namespace Prirador.ResourceUtilization
{
    [TypeConverter(typeof(DataSourceConfigConverter))]
    [Serializable]
    public class DataSourceConfig
    {
        /// <summary>
        /// JavaScriptSerializer also runs this constructor when deserializing. Properties absent
        /// from the JSON therefore keep these defaults; for example, FrozenColumnCount stays 2 and
        /// DefaultTaskDuration stays 72. Views is not set here and stays null unless supplied.
        /// </summary>
        public DataSourceConfig()
        {
            SelectedColumns = new List<TaskColumnInfo>();
            FrozenColumnCount = 2;
            UserCanChangeView = true;
            // Both grouping levels start ascending, with an empty ID and no names until a column
            // is chosen.
            GroupBy1 = new GroupColumnInfo { Asc= true };
            GroupBy2 = new GroupColumnInfo { Asc = true };
            NewFormMode = 1;
            AdditionalTasks = new List<AdditionalDataSource>();
            DefaultTaskDuration = 72;
            CreateTaskUsingMouse = true;
        }
        
        public string ViewId { get; set; }
        public string ViewName { get; set; }
        public bool UserCanChangeView { get; set; }
        public int Permissions { get; set; }
        public bool IsReadOnly { get; set; }

        public string StartDateFieldName { get; set; }
        public string EndDateFieldName { get; set; }
        public string PercentCompletedFieldName { get; set; }
        public string TaskNameFieldName { get; set; }
        public string TaksDescriptionFieldName { get; set; }
        public string ResourceFieldName { get; set; }

        public int FrozenColumnCount { get; set; }
        public List<TaskColumnInfo> SelectedColumns { get; set; }
        
        public List<ViewInfo> Views { get; set; }

        public GroupColumnInfo GroupBy1 { get; set; }

        public GroupColumnInfo GroupBy2 { get; set; }

        public string AttachmentsFieldName { get; set; }

        public int NewFormMode { get; set; }
        public string NewFormSchema { get; set; }
        public string DefaultValues { get; set; }

        public int Version { get; set; }

        public bool TitleAsLink { get; set; }

        public string DispFormUrl { get; set; }
        public string EditFormUrl { get; set; }
        public string NewFormUrl { get; set; }

        public List<AdditionalDataSource> AdditionalTasks { get; set; }


        public string Name { get; set; }

        public int DefaultTaskDuration
        {
            get;
            set;
        }

        public bool CreateTaskUsingMouse
        {
            get;
            set;
        }


        public bool SingleTaskIntervalAsLink
        {
            get;
            set;
        }

        public string TitleDisplayFormat
        {
            get;
            set;
        }

        /// <summary>
        /// Writes every public read/write property, including nested lists. It uses the
        /// serializer's default MaxJsonLength, whereas SerializationHelper.DeepCopy raises that
        /// limit to int.MaxValue.
        /// </summary>
        public string Serialize()
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            return jss.Serialize(this);
        }

        /// <summary>
        /// The result starts from the constructor defaults, and any property found in the JSON
        /// overwrites its default.
        /// </summary>
        public static DataSourceConfig Deserialize(string code)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            return jss.Deserialize<DataSourceConfig>(code);
        }

        /// <summary>
        /// Only state exposed as public properties survives the JSON round trip. The [Serializable]
        /// attribute on this class is what lets the IsSerializable check in SerializationHelper
        /// pass.
        /// </summary>
        internal DataSourceConfig DeepCopy()
        {
            return SerializationHelper.DeepCopy(this);
        }
         
    }
}
