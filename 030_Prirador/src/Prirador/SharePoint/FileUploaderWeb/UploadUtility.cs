using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileUploaderWeb
{
    /// <summary>
    /// UploadUtility.ashx (written from its caller, 029's UploadUtilityClient): GET ?source=site&amp;method=&amp;input=, with
    /// the methods ResolvePrincipal (users and groups matching input, as "id;#name;#id;#name"), LoadListSchema (the
    /// fields the uploader shows for list input, as &lt;Fields&gt;&lt;Field .../&gt;&lt;/Fields&gt;), BdcValidate and BdcGetModelData
    /// (entities of an external content type, as &lt;Entities&gt;&lt;Entity&gt;&lt;BdcIdentity/&gt;...&lt;/Entity&gt;&lt;/Entities&gt;).
    /// </summary>
    public class UploadUtility : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            var request = context.Request;
            var web = SPContext.Current.Web;
            string input = request.QueryString["input"] ?? string.Empty;
            string result;
            switch (request.QueryString["method"])
            {
                case "ResolvePrincipal":
                    result = ResolvePrincipal(web, input);
                    break;
                case "LoadListSchema":
                    result = LoadListSchema(web.Lists[new Guid(input)]);
                    break;
                case "BdcValidate":
                case "BdcGetModelData":
                    // The host has no Business Data Connectivity service and so no external content type: no
                    // entity matches.
                    result = new XElement("Entities").ToString(SaveOptions.DisableFormatting);
                    break;
                default:
                    throw new HttpException(400, "Unknown method");
            }
            context.Response.ContentType = "text/plain";
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.Write(result);
        }

        /// <summary>The site's users (by login, name or e-mail) and groups (by name) that contain the input.</summary>
        internal static string ResolvePrincipal(SPWeb web, string input)
        {
            var found = web.SiteUsers.Cast<SPUser>()
                .Where(u => Contains(u.LoginName, input) || Contains(u.Name, input) || Contains(u.Email, input))
                .Select(u => u.ID + ";#" + u.Name)
                .Concat(web.SiteGroups.Cast<SPGroup>().Where(g => Contains(g.Name, input)).Select(g => g.ID + ";#" + g.Name));
            return string.Join(";#", found.ToArray());
        }

        private static bool Contains(string value, string input)
        {
            return value != null && value.IndexOf(input, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The fields the uploader edits: each field's schema, as SharePoint's Lists.asmx gives it.</summary>
        internal static string LoadListSchema(SPList list)
        {
            var fields = new XElement("Fields");
            foreach (SPField field in list.Fields)
            {
                if (!MetaInfoUtility.ShowField(field))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(field.SchemaXml))
                {
                    fields.Add(XElement.Parse(field.SchemaXml));
                    continue;
                }
                var element = new XElement("Field",
                    new XAttribute("ID", SPHelper.GuidToSharePointString(field.Id)),
                    new XAttribute("Type", field.TypeAsString),
                    new XAttribute("Name", field.InternalName),
                    new XAttribute("DisplayName", field.Title),
                    new XAttribute("Required", field.Required ? "TRUE" : "FALSE"));
                if (field.Choices.Count > 0)
                {
                    element.Add(new XElement("CHOICES", field.Choices.Select(c => new XElement("CHOICE", c))));
                }
                if (!string.IsNullOrEmpty(field.DefaultValue))
                {
                    element.Add(new XElement("Default", field.DefaultValue));
                }
                fields.Add(element);
            }
            return fields.ToString(SaveOptions.DisableFormatting);
        }
    }
}
