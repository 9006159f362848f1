// Stand-in for the SharePoint members the filter-expression library (Prirador.SharePoint.FilterExpression)
// calls and the other stand-in files lack: the date picker control, the date field's display format and a
// lookup's web. In memory, as the rest of this stand-in. Not SharePoint.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>A date (and time) picker: one input posted back as the selected date.</summary>
    public partial class DateTimeControl : WebControl, IPostBackDataHandler
    {
        public bool DateOnly { get; set; }
        public bool AutoPostBack { get; set; }
        public DateTime SelectedDate { get { return (DateTime?)ViewState["SelectedDate"] ?? DateTime.Now; } set { ViewState["SelectedDate"] = value; } }
        public event EventHandler DateChanged;
        public void ClearSelection() { ViewState.Remove("SelectedDate"); }

        protected override void OnPreRender(EventArgs e) { base.OnPreRender(e); if (Page != null) Page.RegisterRequiresPostBack(this); }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, DateOnly ? "date" : "datetime-local");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            // No date chosen: an empty box.
            writer.AddAttribute(HtmlTextWriterAttribute.Value, ViewState["SelectedDate"] == null ? "" : SelectedDate.ToString(DateOnly ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture));
            if (AutoPostBack) writer.AddAttribute(HtmlTextWriterAttribute.Onchange, Page.ClientScript.GetPostBackEventReference(this, string.Empty));
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            DateTime date;
            if (!DateTime.TryParse(postCollection[postDataKey], CultureInfo.InvariantCulture, DateTimeStyles.None, out date) || date == SelectedDate) return false;
            SelectedDate = date;
            return true;
        }

        public void RaisePostDataChangedEvent() { if (DateChanged != null) DateChanged(this, EventArgs.Empty); }
    }
}

namespace Microsoft.SharePoint
{
    public enum SPDateTimeFieldFormatType { DateOnly = 0, DateTime = 1 }

    public partial class SPFieldDateTime
    {
        public SPDateTimeFieldFormatType DisplayFormat { get; set; }
    }

    public partial class SPFieldLookup
    {
        public Guid LookupWebId { get; set; }
    }

    public partial class SPField
    {
        public bool ShowInEditForm { get; set; } = true;
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        public static DateTime CreateDateTimeFromISO8601DateTimeString(string strDateTime)
        {
            return DateTime.Parse(strDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}
