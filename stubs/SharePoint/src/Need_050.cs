// Stand-in for the SharePoint members that part 050 (URL Shortener) calls and the other stand-in
// files lack: the web application picker of Central Administration pages, a web application's URL
// per zone, features switched on a web application by id, list field indexes, folders and form URLs.
// In memory. Not SharePoint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>Central Administration's web application picker: a drop-down of the farm's web applications that posts back.</summary>
    public partial class WebApplicationSelector : DropDownList
    {
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            AutoPostBack = true;
            foreach (var app in SPWebService.ContentService.WebApplications)
                Items.Add(new ListItem(app.Name, app.Id.ToString()));
        }

        /// <summary>The chosen web application; the first one until another is chosen.</summary>
        public SPWebApplication CurrentItem
        {
            get { return SelectedIndex < 0 ? null : SPWebService.ContentService.WebApplications[new Guid(SelectedValue)]; }
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPWebApplication
    {
        /// <summary>The web application's URL in a zone: each zone answers on the URL the web application was made with.</summary>
        public Uri GetResponseUri(SPUrlZone zone) { return Url; }
    }
}

namespace Microsoft.SharePoint
{
    public partial class SPFeatureCollection
    {
        /// <summary>Activates the farm's installed feature definition with this id.</summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            var definition = SPFarm.Local.FeatureDefinitions.FirstOrDefault(d => d.Id == featureId);
            if (definition == null) throw new SPException("Feature with Id '" + featureId + "' is not installed in this farm.");
            return Add(definition);
        }

        public void Remove(Guid featureId, bool force) { Remove(featureId); }
    }

    public partial class SPList
    {
        public SPFieldIndexCollection FieldIndexes { get { return fieldIndexes ?? (fieldIndexes = new SPFieldIndexCollection()); } }
        private SPFieldIndexCollection fieldIndexes;

        /// <summary>The list's folder items.</summary>
        public SPListItemCollection Folders { get { return new SPListItemCollection(this, Items.Where(i => i.Folder != null).ToList()); } }
    }

    public partial class SPForm
    {
        /// <summary>The form's URL relative to its list's web: the list's folder and the page.</summary>
        public string Url
        {
            get
            {
                var folder = SPWebService.ContentService.WebApplications.SelectMany(a => a.Sites).SelectMany(s => s.AllWebs).SelectMany(w => w.Lists)
                    .Select(l => l.RootFolder).First(f => ServerRelativeUrl.StartsWith(f.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase));
                return folder.Url + ServerRelativeUrl.Substring(folder.ServerRelativeUrl.Length);
            }
        }
    }

    /// <summary>An index on one field of a list.</summary>
    public partial class SPFieldIndex
    {
        private readonly Guid fieldId;
        internal SPFieldIndex(SPField field) { fieldId = field.Id; }
        public int FieldCount { get { return 1; } }
        public Guid GetField(int index) { return fieldId; }
    }

    public partial class SPFieldIndexCollection : List<SPFieldIndex>
    {
        public Guid Add(SPField field)
        {
            var index = new SPFieldIndex(field);
            Add(index);
            return field.Id;
        }
    }
}
