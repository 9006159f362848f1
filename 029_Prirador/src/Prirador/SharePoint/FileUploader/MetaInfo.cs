using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Prirador.SharePoint.FileUploader
{
    internal static class MetaInfo
    {
        public static string Serialize(Dictionary<string, object> ameta)
        {
            // Null or empty input gives an empty string, not an empty metaInfo element.
            if (ameta == null || ameta.Count == 0) return "";
            XElement root = new XElement("metaInfo");
            foreach (var item in ameta)
            {
                // Entries with null values are left out.
                if (item.Value != null)
                {
                    string Name = item.Key;
                    string Value = item.Value.ToString();
                    string Type = "S";
                    switch (item.Value.GetType().FullName)
                    {
                        case "System.Boolean":
                            Type = "B";
                            break;
                        case "System.Int32":
                            Type = "I";
                            break;
                        case "System.DateTime":
                            // DateTime keeps type S and is written as UTC in the sortable pattern
                            // plus Z, so 14:30 UTC ends in T14:30:00Z.
                            Value = ((DateTime)item.Value).ToUniversalTime().ToString("s") + "Z";
                            break;
                    }
                    root.Add(new XElement("mi",
                        new XAttribute("id", Name),
                        new XAttribute("t", Type),
                        Value
                    ));
                }
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }
    }
}
