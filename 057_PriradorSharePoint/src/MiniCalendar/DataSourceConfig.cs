/*
 * Settings classes for the calendar, persisted as JSON strings through JavaScriptSerializer, which
 * writes and reads their public fields. DataSourceConfig, DataSourceSetting and ShowTabsParameters
 * round-trip as whole objects. EventColoringSetting stores only its dictionary, as a bare JSON
 * object. CalendarSetting and CalendarSettings have no serializer methods of their own.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.MiniCalendar
{
  [Serializable]
  [System.ComponentModel.TypeConverter(typeof(DataSourceConfigConverter))]  
  public class DataSourceConfig
  {

    /// <summary>
    /// This has no initializer and stays null until it is assigned or deserialized.
    /// </summary>
    public IList<DataSourceSetting> DataSources;

    public string Serialize()
    {
      JavaScriptSerializer js = new JavaScriptSerializer();
      return js.Serialize(this);
    }

    public static DataSourceConfig Deserialize(string code)
    {
      JavaScriptSerializer js = new JavaScriptSerializer();
      return js.Deserialize<DataSourceConfig>(code);
    }
  }

  [Serializable]
  public class DataSourceSetting
  {
    /// <summary>
    /// Each new instance gets a fresh ID. Deserialization builds the object with this default and
    /// overwrites it only when the JSON carries an ID.
    /// </summary>
    public Guid ID = Guid.NewGuid();
    public string Name = string.Empty;
    public string DataSourceType = string.Empty;
    public IDictionary<string, string> DataSourceParams = new Dictionary<string, string>();
    public int Weight;
    public bool IsReadOnly;
    public string Serialize()
    {
      JavaScriptSerializer js = new JavaScriptSerializer();
      return js.Serialize(this);
    }

    public static DataSourceSetting Deserialize(string code)
    {
      JavaScriptSerializer js = new JavaScriptSerializer();
      return js.Deserialize<DataSourceSetting>(code);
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

  [Serializable]
  [System.ComponentModel.TypeConverter(typeof(ShowTabsParametersConverter))]
  public class ShowTabsParameters
  {    
      /// <summary>
      /// This has no initializer and stays null until it is assigned or deserialized.
      /// </summary>
      public IList<ShowTabSetting> TabSettings;

      public string Serialize()
      {
          JavaScriptSerializer js = new JavaScriptSerializer();
          return js.Serialize(this);
      }

      public static ShowTabsParameters Deserialize(string code)
      {
          JavaScriptSerializer js = new JavaScriptSerializer();
          return js.Deserialize<ShowTabsParameters>(code);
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

  [Serializable]
  public class EventColoringSetting
  {
    public IDictionary<string, string> EventColoringParams = new Dictionary<string, string>();

    public string Serialize()
    {
      JavaScriptSerializer js = new JavaScriptSerializer();
      // Only the dictionary is written, e.g. {"a":"b"}, with no wrapper property. Deserialize must
      // therefore read the JSON back as a dictionary.
      return js.Serialize(this.EventColoringParams);
    }

    public static EventColoringSetting Deserialize(string code)
    {
      var result = new EventColoringSetting();
      JavaScriptSerializer js = new JavaScriptSerializer();
      result.EventColoringParams = js.Deserialize<IDictionary<string, string>>(code);
      // JSON input of null deserializes to null, so an empty dictionary replaces it and callers
      // can index the result without a null check.
      if (result.EventColoringParams == null)
      {
        result.EventColoringParams = new Dictionary<string, string>();
      }
      return result;
     }
    }
}
