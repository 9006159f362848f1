/*
 * Builds a version string from the running assembly's file version and file creation date, and
 * registers client script includes on a control's page. Includes are keyed by the owning control's
 * type plus the dictionary key, so each pair is added only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.UI;
using System.Diagnostics;

namespace Prirador.SharePoint.AlertWebPart.Script
{
    class ScriptResource
    {
        private Type _type;
        private Page _page;

        public string version { get; set; }

        private ScriptResource()
        {
            version = string.Empty;

            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(executingAssembly.Location);
            DateTime lastWriteTime = File.GetCreationTime(executingAssembly.Location);

            version = fileVersion.FileVersion + "." + lastWriteTime.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Chains to the private constructor so the version is computed before the owner's type and
        /// page are captured for registration.
        /// </summary>
        internal ScriptResource(System.Web.UI.Control owner) : this()
        {
            _type = owner.GetType();
            _page = owner.Page;
        }

        public void RegisterClientScriptInclude(Dictionary<string, string> scriptDictionary)
        {
            ClientScriptManager scriptMgr = _page.ClientScript;

            foreach (KeyValuePair<string, string> item in scriptDictionary)
            {
                if (!scriptMgr.IsClientScriptIncludeRegistered(_type, item.Key))
                {
                    scriptMgr.RegisterClientScriptInclude(_type, item.Key, item.Value);
                }
            }
        }
    }
}
