// Stand-in for the SharePoint members that part 020 (Bulk Edit) calls and the other stand-in files lack:
// the long-operation page, input form sections, rich text and tagging controls, the tool pane's panel,
// style and script registration, and the records repository. In memory, as the rest of this stand-in.
// Not SharePoint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A long operation: Begin shows the waiting text, End sends the browser on to the given address
    /// (SharePoint writes a page that redirects; here the response redirects).
    /// </summary>
    public partial class SPLongOperation : IDisposable
    {
        private readonly Page page;
        public SPLongOperation(Page page) { this.page = page; }
        public string LeadingHTML { get; set; }
        public string TrailingHTML { get; set; }
        public void Begin() { }
        public void End(string strRedirectPage) { HttpContext.Current.Response.Redirect(strRedirectPage, false); }
        public void Dispose() { }
    }

    public static partial class SPBuiltInFieldId
    {
        public static readonly Guid ContentType = new Guid("c042a256-787d-4a6f-8a8a-cf6ab767f12d");
        public static readonly Guid WorkflowName = new Guid("e506d6ca-c2da-4164-b858-306f1c41c9ec");
        public static readonly Guid EncodedAbsUrl = new Guid("7177cfc7-f399-4d4d-905d-37dd51bc90bf");
    }

    public partial class SPContext
    {
        /// <summary>The folder of the list the request names (?RootFolder=).</summary>
        public string RootFolderUrl { get { return HttpContext.Current == null ? null : HttpContext.Current.Request.QueryString["RootFolder"]; } }

        public static SPContext GetContext(HttpContext context, Guid viewId, Guid listId, SPWeb web) { return new SPContext(web.Site, web) { List = web.Lists[listId] }; }
    }

    public partial class SPWeb
    {
        public bool Exists { get { return true; } }
        public bool IsCurrentUserMemberOfGroup(int groupId) { return SiteGroups.Any(g => g.ID == groupId && g.ContainsCurrentUser); }
    }

    public partial class SPView
    {
        public bool ReadOnlyView { get; set; }
        public bool RequiresClientIntegration { get; set; }
    }

    public partial class SPList
    {
        public bool ContentTypesEnabled { get; set; }
    }

    public partial class SPListItem
    {
        public SPContentType ContentType { get { return ParentList.ContentTypes[0]; } }
    }

    public partial class SPFile
    {
        /// <summary>A file and its item share one id.</summary>
        public Guid UniqueId { get { return Item.UniqueId; } }
        public string IconUrl { get { return "icgen.gif"; } }
    }

    public partial class SPFolder
    {
        public Guid ParentListId { get { return ParentList == null ? Guid.Empty : ParentList.ID; } }
        /// <summary>The root folder, or a folder item of the list.</summary>
        public bool Exists { get { return ParentList != null && (Url == ParentList.RootFolder.Url || ParentList.Items.Any(i => i.Folder != null && i.Folder.Url == Url)); } }
        /// <summary>The same id for every object of one folder (its list and URL).</summary>
        public Guid UniqueId { get { using (var md5 = MD5.Create()) return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(ParentListId + "/" + Url))); } }
        public IList<SPContentType> ContentTypeOrder { get { return ParentList.ContentTypes; } }
    }

    public partial struct SPContentTypeId
    {
        public static readonly SPContentTypeId Empty = new SPContentTypeId("0x");
        public bool IsChildOf(SPContentTypeId id) { return (this.id ?? "").StartsWith(id.id ?? "", StringComparison.OrdinalIgnoreCase); }
    }

    public partial class SPContentTypeCollection
    {
        public SPContentType this[SPContentTypeId id] { get { return this.FirstOrDefault(t => t.Id == id); } }
    }

    public partial class SPRegionalSettings
    {
        public bool Time24 { get; set; }
        public uint LocaleId { get; set; } = 1033;
    }

    /// <summary>A file's properties as sent to a records center.</summary>
    public partial class RecordsRepositoryProperty
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public enum OfficialFileResult { Success = 0, MoreInformation = 1, InvalidConfiguration = 2, InvalidArgument = 3, InvalidUser = 4, NotFound = 5, FileRejected = 6, UnknownError = 7 }
}

namespace Microsoft.SharePoint.WebControls
{
    public enum SPRichTextMode { Compatible = 0, FullHtml = 1, HtmlAsXml = 2 }

    public partial class LayoutsPageBase
    {
        public SPWeb Web { get { return SPContext.Current.Web; } }
        public SPSite Site { get { return SPContext.Current.Site; } }
    }

    public partial class DateTimeControl
    {
        public bool HoursMode24 { get; set; }
        public string DatePickerFrameUrl { get; set; }
        public int TimeZoneID { get; set; }
        public int LocaleId { get; set; }
    }

    public partial class BaseFieldControl
    {
        public SPContext RenderContext { get; set; }
    }

    /// <summary>An application page that anonymous users may open.</summary>
    public partial class UnsecuredLayoutsPageBase : LayoutsPageBase { }

    /// <summary>A titled section of an application page's form; its controls are its children (a naming container, as SharePoint's user control is).</summary>
    public partial class InputFormSection : Panel, INamingContainer
    {
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>The declared controls go in its placeholder PlaceHolderControls, as in SharePoint's InputFormSection.ascx.</summary>
        private readonly PlaceHolder placeHolder = new PlaceHolder { ID = "PlaceHolderControls" };
        protected override void AddParsedSubObject(object obj) { if (placeHolder.Parent == null) Controls.Add(placeHolder); placeHolder.Controls.Add((Control)obj); }
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("<h3>{0}</h3><p>{1}</p>", HttpUtility.HtmlEncode(Title), HttpUtility.HtmlEncode(Description));
            base.RenderContents(writer);
        }
    }

    /// <summary>A labelled control of an input form section; its controls are its children (a naming container, as SharePoint's user control is).</summary>
    public partial class InputFormControl : Panel, INamingContainer
    {
        public string LabelText { get; set; }
        /// <summary>The declared controls go in its placeholder PlaceHolderControl, as in SharePoint's InputFormControl.ascx.</summary>
        private readonly PlaceHolder placeHolder = new PlaceHolder { ID = "PlaceHolderControl" };
        protected override void AddParsedSubObject(object obj) { if (placeHolder.Parent == null) Controls.Add(placeHolder); placeHolder.Controls.Add((Control)obj); }
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("<label>{0}</label> ", HttpUtility.HtmlEncode(LabelText));
            base.RenderContents(writer);
        }
    }

    /// <summary>A text box; rich text is kept as the text typed.</summary>
    public partial class InputFormTextBox : TextBox
    {
        public bool RichText { get; set; }
        public SPRichTextMode RichTextMode { get; set; }
    }

    public partial class RichTextField : BaseFieldControl { }

    public partial class DateTimeField : BaseFieldControl { }

    /// <summary>A style sheet link: added to the page it writes a link tag; Register adds one to the current page.</summary>
    public partial class CssRegistration : Control
    {
        public string Name { get; set; }
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<link rel='stylesheet' type='text/css' href='{0}' />", HttpUtility.HtmlAttributeEncode(Name.Contains("/") ? Name : "/_layouts/15/1033/styles/" + Name));
        }
        public static void Register(string name)
        {
            var page = HttpContext.Current == null ? null : HttpContext.Current.Handler as Page;
            if (page != null) page.Controls.Add(new CssRegistration { Name = name });
        }
    }

    public partial class ScriptLink
    {
        /// <summary>Registers SharePoint's own script file (served by SharePoint under /_layouts/15).</summary>
        public static void RegisterScriptAfterUI(Page page, string name, bool localizable, bool defer)
        {
            page.ClientScript.RegisterClientScriptInclude(typeof(ScriptLink), name, "/_layouts/15/" + name);
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>The tool pane's collapsible panel (internal in SharePoint; made by reflection): a title over the content.</summary>
    internal sealed class TPPanel : Panel
    {
        public TPPanel(string title, Control content, bool minimized)
        {
            Controls.Add(new LiteralControl("<div class='ms-TPHeader'>" + HttpUtility.HtmlEncode(title) + "</div>"));
            Controls.Add(content);
        }
    }
}

namespace Microsoft.SharePoint.Taxonomy
{
    /// <summary>The term picker: child 0 holds the value ("label|guid;..."), child 1 is the editor.</summary>
    public partial class TaxonomyWebTaggingControl : WebControl
    {
        private readonly HiddenField value = new HiddenField { ID = "hiddenValue" };
        public TaxonomyWebTaggingControl()
        {
            Controls.Add(value);
            Controls.Add(new HtmlGenericControl("div") { ID = "editableRegion" });
        }
        public string Text { get { return value.Value; } set { this.value.Value = value; } }
        public bool IsMulti { get; set; }
        public bool IsAddTerms { get; set; }
        public bool AllowFillIn { get; set; }
        public bool IsSpanTermSets { get; set; }
        public bool IsSpanTermStores { get; set; }
        public List<Guid> TermSetId { get; } = new List<Guid>();
        public List<Guid> SspId { get; } = new List<Guid>();
        public string FieldName { get; set; }
        public string FieldId { get; set; }
        public string SSPList { get; set; }
        public Guid AnchorId { get; set; }
        public string TermSetList { get; set; }
    }

    public partial class TaxonomyField
    {
        public bool IsKeyword { get; set; }
        public void SetFieldValue(SPListItem item, TaxonomyFieldValue value) { item[Id] = value.ToString(); }
        public void SetFieldValue(SPListItem item, TaxonomyFieldValueCollection values) { item[Id] = string.Join(";", values); }
    }

    public partial class TaxonomyFieldValue
    {
        /// <summary>"label|guid".</summary>
        public void PopulateFromLabelGuidPair(string pair) { var parts = pair.Split('|'); Label = parts[0]; TermGuid = parts.Length > 1 ? parts[1] : null; }
    }

    public partial class TaxonomyFieldValueCollection
    {
        /// <summary>"label|guid;label|guid".</summary>
        public void PopulateFromLabelGuidPairs(string pairs)
        {
            foreach (var pair in pairs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) { var value = new TaxonomyFieldValue(null); value.PopulateFromLabelGuidPair(pair); Add(value); }
        }
    }

    public partial class TaxonomySession
    {
        public TermStore DefaultKeywordsTermStore { get { return TermStores.FirstOrDefault(); } }
    }
}

namespace Microsoft.Office.RecordsManagement.RecordsRepository
{
    using Microsoft.SharePoint;

    /// <summary>Submits a file to the web's records center: its "Drop Off Library", if it has one.</summary>
    public static partial class OfficialFileCore
    {
        public static OfficialFileResult SubmitFile(SPWeb web, byte[] fileToSubmit, RecordsRepositoryProperty[] properties, string recordRouting, string sourceUrl, out string additionalInformation)
        {
            var library = web.Lists.TryGetList("Drop Off Library");
            additionalInformation = library == null ? "The web has no records center." : null;
            if (library == null) return OfficialFileResult.NotFound;
            var item = library.AddItem();
            item["Title"] = sourceUrl;
            foreach (var property in properties)
                if (library.Fields.TryGetFieldByStaticName(property.Name) != null) item[property.Name] = property.Value;
            item.Update();
            return OfficialFileResult.Success;
        }
    }
}
