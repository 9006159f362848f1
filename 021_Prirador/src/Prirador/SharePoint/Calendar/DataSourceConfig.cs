/*
 * Defines the JSON-backed settings objects for the calendar web part and its tool parts.
 * DataSourceConfig and ShowTabsParameters each round-trip through JavaScriptSerializer. Their
 * TypeConverters turn a string-valued property into the object and back by calling Deserialize and
 * Serialize. DataSourceSetting, ClientDataSourceSetting and NewFormFieldSettings are the nested
 * items those lists carry. EventColoringSetting serializes only its dictionary, not itself.
 */
using System;
using Microsoft.SharePoint;
using System.ComponentModel;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Globalization;

namespace Prirador.SharePoint.Calendar
{
		/// <summary>
		/// Serialize writes the public DataSources field as a JSON property; a config built without
		/// assigning DataSources serializes it as null rather than as an empty array.
		/// </summary>
		[Serializable]
		[TypeConverter(typeof(DataSourceConfigConverter))]
		public class DataSourceConfig
		{
				public IList<DataSourceSetting> DataSources;

				public string Serialize()
				{
						var serializer = new JavaScriptSerializer();
						return serializer.Serialize(this);
				}

				/// <summary>
				/// The serializer creates the instance through the parameterless constructor and
				/// then assigns the members found in the JSON, so members absent from the text keep
				/// their initial values.
				/// </summary>
				public static DataSourceConfig Deserialize(string code)
				{
						var serializer = new JavaScriptSerializer();
						return serializer.Deserialize<DataSourceConfig>(code);
				}
		}

		/// <summary>
		/// Converts between a JSON string and DataSourceConfig so that a string-persisted property
		/// of this type can be read and written; any other source or destination type is passed to
		/// the base TypeConverter.
		/// </summary>
		public class DataSourceConfigConverter : TypeConverter
		{
				public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
				{
						if (sourceType == typeof(string))
						{
								return true;
						}
						return base.CanConvertFrom(context, sourceType);
				}

				/// <summary>
				/// A string is read as JSON in the shape Serialize produces; malformed text makes
				/// the serializer throw, and the exception reaches the caller.
				/// </summary>
				public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
				{
						if (value is string)
						{
								return DataSourceConfig.Deserialize((string)value);
						}
						return base.ConvertFrom(context, culture, value);
				}

				/// <summary>
				/// Only a DataSourceConfig going to string is handled here; the serializer works on
				/// the runtime type, so a DataSourceConfigExt also writes its StorageId.
				/// </summary>
				public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
				{
						if (destinationType == typeof(string) && value is DataSourceConfig)
						{
								return (value as DataSourceConfig).Serialize();
						}
						return base.ConvertTo(context, culture, value, destinationType);
				}
		}

		[Serializable]
		public class DataSourceConfigExt : DataSourceConfig
		{
				/// <summary>
				/// Each new instance draws a fresh StorageId, which is replaced after
				/// deserialization when the JSON carries one.
				/// </summary>
				public Guid StorageId = Guid.NewGuid();
		}

		/// <summary>
		/// One data source entry. Its strings start as String.Empty and DataSourceParams as an
		/// empty dictionary, so a freshly built setting serializes as "" and {} instead of null,
		/// while NewFormFields stays null until a list is assigned.
		/// </summary>
		[Serializable]
		public class DataSourceSetting
		{
				/// <summary>
				/// A new Guid is drawn per instance, so separately created settings get different
				/// IDs unless one is read from JSON.
				/// </summary>
				public Guid ID = Guid.NewGuid();
				public string Name = String.Empty;
				public string DataSourceType = String.Empty;
				public int Weight;
				public bool IsReadOnly;
				public bool IsReadOnlyCU;
				public bool DiableOpenDeleteFromTooltip;
				public IDictionary<string, string> DataSourceParams = new Dictionary<string, string>();
				public List<NewFormFieldSettings> NewFormFields = null;

				public string Serialize()
				{
						var serializer = new JavaScriptSerializer();
						return serializer.Serialize(this);
				}

				public static DataSourceSetting Deserialize(string code)
				{
						var serializer = new JavaScriptSerializer();
						return serializer.Deserialize<DataSourceSetting>(code);
				}
		}

		[Serializable]
		public class CalendarSetting
		{
				public string EditFormUrl;
				public string DispFormUrl;
				public DataSourceSetting DataSource;
		}

		[Serializable]
		public class CalendarSettings
		{
				public IList<CalendarSetting> Settings = new List<CalendarSetting>();
		}

		/// <summary>
		/// Every string property is backed by a field initialised to String.Empty, and StorageId to
		/// Guid.Empty, so a property reads null only if null is assigned.
		/// </summary>
		[Serializable]
		public class ClientDataSourceConfig
		{
				private Guid _StorageId = Guid.Empty;
				private String _WebId = String.Empty;
				private String _siteId = String.Empty;
				private String _PageUrl = String.Empty;
				private String _localization = String.Empty;
				/// <summary>
				/// _etf and _edf back EventTitleFormat and EventDetailFormat.
				/// </summary>
				private string _etf = String.Empty;
				private string _edf = String.Empty;

				public IList<ClientDataSourceSetting> DataSources;

				public Guid StorageId
				{
						get { return this._StorageId; }
						set { this._StorageId = value; }
				}

				public String WebId
				{
						get { return this._WebId; }
						set { this._WebId = value; }
				}

				public String SiteId
				{
						get { return this._siteId; }
						set { this._siteId = value; }
				}

				public String PageUrl
				{
						get { return this._PageUrl; }
						set { this._PageUrl = value; }
				}

				public String Localization
				{
						get { return this._localization; }
						set { this._localization = value; }
				}

				public string EventTitleFormat
				{
						get { return this._etf; }
						set { this._etf = value; }
				}

				public string EventDetailFormat
				{
						get { return this._edf; }
						set { this._edf = value; }
				}
		}

		/// <summary>
		/// Has the same field shapes as DataSourceSetting plus StorageId, PageUrl and WebId; ID
		/// starts as Guid.Empty here instead of a new Guid.
		/// </summary>
		[Serializable]
		public class ClientDataSourceSetting
		{
				public Guid ID = Guid.Empty;
				public string Name = String.Empty;
				public string DataSourceType = String.Empty;
				public Guid StorageId = Guid.Empty;
				public String PageUrl = String.Empty;
				public String WebId = String.Empty;
				public int Weight;
				public bool IsReadOnly;
				public IDictionary<string, string> DataSourceParams = new Dictionary<string, string>();
				public List<NewFormFieldSettings> NewFormFields = null;

				public string Serialize()
				{
						var serializer = new JavaScriptSerializer();
						return serializer.Serialize(this);
				}

				public static DataSourceSetting Deserialize(string code)
				{
						var serializer = new JavaScriptSerializer();
						return serializer.Deserialize<DataSourceSetting>(code);
				}
		}

		/// <summary>
		/// All members are auto-properties, so JavaScriptSerializer reads and writes each of them
		/// directly.
		/// </summary>
		[Serializable]
		public class NewFormFieldSettings
		{
				public string FieldTitle { get; set; }

				public string FieldInternalName { get; set; }

				public int FieldType { get; set; }

				public bool Required { get; set; }

				public string FieldDescription { get; set; }

				public string DefaultValue { get; set; }

				public bool DisplayOnly { get; set; }

				public double MinimumValue { get; set; }

				public double MaximumValue { get; set; }

				public bool ShowAsPercentage { get; set; }

				public bool IsPercentage { get; set; }

				public bool AllowMultipleValues { get; set; }

				/// <summary>
				/// Another constructor is declared, so this parameterless one must stay for the
				/// serializer to create instances when filling NewFormFields lists from JSON.
				/// </summary>
				public NewFormFieldSettings() {}

				/// <summary>
				/// Sets only these five values; the remaining flags and numbers keep their defaults
				/// of false and 0, and DefaultValue stays null.
				/// </summary>
				public NewFormFieldSettings(string fieldTitle, string fieldInternalName, int fieldType, bool required, string fieldDescription)
				{
						FieldTitle = fieldTitle;
						FieldInternalName = fieldInternalName;
						FieldType = fieldType;
						Required = required;
						FieldDescription = fieldDescription;
				}
		}

		/// <summary>
		/// Converted to and from JSON by ShowTabsParametersConverter in the same way
		/// DataSourceConfig is.
		/// </summary>
		[Serializable]
		[TypeConverter(typeof(ShowTabsParametersConverter))]
		public class ShowTabsParameters
		{
				public IList<ShowTabSetting> TabSettings;

				public ShowTabsParameters() {}

				public string Serialize()
				{
						var serializer = new JavaScriptSerializer();
						return serializer.Serialize(this);
				}

				public static ShowTabsParameters Deserialize(string code)
				{
						var serializer = new JavaScriptSerializer();
						return serializer.Deserialize<ShowTabsParameters>(code);
				}
		}

		/// <summary>
		/// Mirrors DataSourceConfigConverter: strings deserialize, ShowTabsParameters to string
		/// serializes, and everything else goes to the base converter.
		/// </summary>
		public class ShowTabsParametersConverter : TypeConverter
		{
				public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
				{
						if (sourceType == typeof(string))
						{
								return true;
						}
						return base.CanConvertFrom(context, sourceType);
				}

				public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
				{
						if (value is string)
						{
								return ShowTabsParameters.Deserialize((string)value);
						}
						return base.ConvertFrom(context, culture, value);
				}

				public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
				{
						if (destinationType == typeof(string) && value is ShowTabsParameters)
						{
								return (value as ShowTabsParameters).Serialize();
						}
						return base.ConvertTo(context, culture, value, destinationType);
				}
		}

		[Serializable]
		public class ShowTabSetting
		{
				public string TabId;
				public string TabTitle;
				public bool TabShowing;
				public int TabOrder; 
		}

		/// <summary>
		/// The JSON is the bare dictionary, for example {"key":"value"}, with no wrapping
		/// EventColoringParams property; Deserialize expects the same shape.
		/// </summary>
		[Serializable]
		public class EventColoringSetting
		{
				public IDictionary<string, string> EventColoringParams = new Dictionary<string, string>();

				public string Serialize()
				{
						var serializer = new JavaScriptSerializer();
						return serializer.Serialize(EventColoringParams);
				}

				public static EventColoringSetting Deserialize(string code)
				{
						var result = new EventColoringSetting();
						var serializer = new JavaScriptSerializer();
						result.EventColoringParams = serializer.Deserialize<IDictionary<string, string>>(code);
						// The JSON text null yields a null dictionary, which is swapped for an
						// empty one so callers can enumerate EventColoringParams without a null
						// check.
						if (result.EventColoringParams == null)
						{
								result.EventColoringParams = new Dictionary<string, string>();
						}
						return result;
					}
		}
}
