using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.Alert
{
    /// <summary>
    /// One row of the communications list (a channel: SMTP, SMS, Clickatell, OMS, XMPP), as the settings
    /// template keeps it in view state and the services send it; written from its callers. Its serialized
    /// form is JSON; CParams goes to the list's ParamsColumn as JSON too.
    /// </summary>
    [Serializable]
    public class CommunicationSetting
    {
        public int ID { get; set; }
        public string Title { get; set; }
        public string CType { get; set; }
        public bool IsDefault { get; set; }
        public bool UseDefaultOutgoing { get; set; }
        public string ServerHost { get; set; }
        public int ServerPort { get; set; }
        public bool UseSecurity { get; set; }
        public string FromContact { get; set; }
        public string AddressRange { get; set; }
        public bool UseCredentials { get; set; }
        public string UserLogin { get; set; }
        public string UserPassword { get; set; }
        public Dictionary<string, string> CParams { get; set; } = new Dictionary<string, string>();

        public string Serialize()
        {
            return new JavaScriptSerializer().Serialize(this);
        }

        public static CommunicationSetting Deserialize(string value)
        {
            return new JavaScriptSerializer().Deserialize<CommunicationSetting>(value);
        }

        public string SerializeParams()
        {
            return new JavaScriptSerializer().Serialize(CParams);
        }

        public static Dictionary<string, string> DeserializeParams(string value)
        {
            return string.IsNullOrEmpty(value) ? new Dictionary<string, string>() : new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(value);
        }
    }
}
