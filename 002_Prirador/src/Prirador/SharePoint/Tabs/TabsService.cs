/*
 * Script-callable ASMX web service: NewGuid hands client code a fresh GUID string, and
 * GenerateTabs returns true for any input.
 */
using System;
using System.Web.Script.Services;
using System.Web.Services;
using System.Collections.Generic;

namespace Prirador.SharePoint.Tabs {
    [ScriptService]
    public class TabsService: System.Web.Services.WebService {

        [ScriptMethod()]
        [WebMethod]
        public string NewGuid() {
            // ToString uses the default hyphenated 32-digit format.
            return Guid.NewGuid().ToString();
        }

        [ScriptMethod]
        [WebMethod]
        public bool GenerateTabs(string pUrl, string wpId, IEnumerable<TabSettings>tOptions) {
            
            
                bool result = true;
               
            
            return result;
        }
    }
}
