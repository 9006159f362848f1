/*
 * Parses, splits, joins and edits lists of alert IDs that are stored as one string delimited by
 * Separator. ParseAlertIds reads the Value attribute of the first AlertID element and passes it to
 * SplitAlertIds, which returns distinct non-empty IDs in first-seen order. JoinAlertIds turns such
 * a list back into one string.
 */
using System;
using System.Collections.Generic;
using System.Xml;
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Prirador.SharePoint.AlertWebPart")] // 054 uses these shared classes from this assembly

namespace Prirador.SharePoint.AlertsReceivers {
    static class AlertIdUtilities {        
        public const string Separator = ";#";

        public static List<string> ParseAlertIds(string content) {
            if (!string.IsNullOrEmpty(content)) {
                XmlDocument doc = new XmlDocument();
                // With no resolver set, external entities and DTDs referenced by the content are
                // not fetched.
                doc.XmlResolver = null;
                doc.LoadXml(content);
                XmlNode alertIDNode = doc.GetElementsByTagName("AlertID")[0];
                string alertIDStr = alertIDNode.Attributes["Value"].Value;

                return SplitAlertIds(alertIDStr);
            }

            return new List<string>();
        }

        public static List<string> SplitAlertIds(string alertIDStr) {
            List<string> alertIDValues = new List<string>();
            if (!string.IsNullOrEmpty(alertIDStr)) {
                // For example, "3;#5;#;#3" splits to 3, 5, 3 once empty entries are dropped, and
                // the loop keeps only 3 and 5.
                string[] arr = alertIDStr.Split(new string[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var element in arr) {
                    if (!alertIDValues.Contains(element))
                        alertIDValues.Add(element);
                }
            }
            return alertIDValues;
        }

        public static string JoinAlertIds(List<string> alertIDList) {
            // Null and empty lists both give an empty string, which SplitAlertIds maps back to an
            // empty list.
            if (alertIDList == null || alertIDList.Count == 0)
                return string.Empty;

            return string.Join(Separator, alertIDList.ToArray());
        }
        
        public static void RemoveAlertId(List<string> alertIDList, String ID) {
            if (alertIDList == null)
                throw new ArgumentNullException("alertID");
            if (ID == null)
                throw new ArgumentNullException("ID");
            alertIDList.RemoveAll(x => x == ID);
        }

        public static void AddAlertId(List<string> alertIDList, string ID) {
            if (alertIDList == null)
                throw new ArgumentNullException("alertID");
            if (ID == null)
                throw new ArgumentNullException("ID");
            // Skipping IDs already present keeps the list free of duplicates, as SplitAlertIds
            // does.
            if (!alertIDList.Contains(ID))
                alertIDList.Add(ID);
        }
    }
}
