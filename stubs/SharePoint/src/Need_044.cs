// Stand-in for the SharePoint members the Tagging feature (044) calls: the multi-column field value, a field
// control's alternate template name and list, a field added by its internal name, a list by its URL, and a
// query over the site collection's lists (SPSiteDataQuery). In memory, as the rest of this stand-in. Not SharePoint.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>A value of several text columns, kept as ";#a;#b;#".</summary>
    public partial class SPFieldMultiColumnValue
    {
        private readonly List<string> columns = new List<string>();

        public SPFieldMultiColumnValue() { }
        public SPFieldMultiColumnValue(int columnCount) { columns.AddRange(Enumerable.Repeat(string.Empty, columnCount)); }
        public SPFieldMultiColumnValue(string value)
        {
            var parts = (value ?? "").Split(new[] { ";#" }, StringSplitOptions.None);
            columns.AddRange(parts.Skip(1).Take(Math.Max(0, parts.Length - 2)));
        }

        public int Count { get { return columns.Count; } }
        public string this[int index] { get { return columns[index]; } set { columns[index] = value; } }
        public void Add(string value) { columns.Add(value); }
        public override string ToString() { return ";#" + string.Join(";#", columns) + ";#"; }
    }
}

namespace Microsoft.SharePoint
{
    public partial class SPFieldCollection
    {
        /// <summary>Adds the field; a site column comes to a list as a copy of its schema. Gives its internal name.</summary>
        public new string Add(SPField field)
        {
            if (List != null && field.ParentList == null && field.SchemaXml != null) return AddFieldAsXml(field.SchemaXml);
            base.Add(field);
            return field.InternalName;
        }
    }

    /// <summary>A query over the items of the site collection's lists: Lists (BaseType), Webs, Query, ViewFields.</summary>
    public partial class SPSiteDataQuery
    {
        public string Lists { get; set; }
        public string Webs { get; set; }
        public string Query { get; set; }
        public string ViewFields { get; set; }
        public uint RowLimit { get; set; }
    }

    public partial class SPWeb
    {
        /// <summary>The list whose folder or view the URL names (server-relative or absolute).</summary>
        public SPList GetListFromUrl(string url)
        {
            var path = Uri.IsWellFormedUriString(url, UriKind.Absolute) ? new Uri(url).AbsolutePath : url;
            return Lists.FirstOrDefault(l => path.TrimEnd('/').Equals(l.RootFolder.ServerRelativeUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                                             || path.StartsWith(l.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)
                                             || path.Equals(l.DefaultViewUrl, StringComparison.OrdinalIgnoreCase))
                   ?? throw new SPException("The list at " + url + " does not exist.");
        }

        /// <summary>The matching items of this web's lists (and its sub-webs' with a Webs scope): ListId, WebId, ID and the view fields.</summary>
        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            var table = new DataTable();
            var fields = XElement.Parse("<v>" + (query.ViewFields ?? "") + "</v>").Elements("FieldRef").Select(f => (string)f.Attribute("Name")).ToList();
            foreach (var column in new[] { "ListId", "WebId", "ID" }.Concat(fields)) table.Columns.Add(column);
            var baseType = (string)XElement.Parse(query.Lists ?? "<Lists />").Attribute("BaseType");
            var webs = (query.Webs ?? "").Contains("SiteCollection") ? Site.AllWebs.Cast<SPWeb>() : (query.Webs ?? "").Contains("Recursive") ? SelfAndDescendants() : new[] { this };
            foreach (var web in webs)
                foreach (var list in web.Lists.Where(l => baseType == null || ((int)l.BaseType).ToString() == baseType).ToList())
                    foreach (SPListItem item in list.GetItems(new SPQuery { Query = query.Query }))
                        table.Rows.Add(new object[] { list.ID.ToString("B").ToUpperInvariant(), web.ID.ToString("B").ToUpperInvariant(), item.ID.ToString() }
                            .Concat(fields.Select(f => (object)(list.Fields.ContainsField(f) ? Convert.ToString(item[f]) : null))).ToArray());
            return table;
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public partial class BaseFieldControl
    {
        protected virtual string DefaultAlternateTemplateName { get { return null; } }

        /// <summary>The list of the field the control edits.</summary>
        public SPList List { get { return SPContext.Current.Site.AllWebs.Cast<SPWeb>().SelectMany(w => w.Lists).FirstOrDefault(l => l.ID == ListId) ?? SPContext.Current.List; } }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        /// <summary>The host renders no form digest and serves only its own pages: a request it serves counts as validated.</summary>
        public static bool ValidateFormDigest() { return System.Web.HttpContext.Current != null; }
    }
}
