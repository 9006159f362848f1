/*
 * Defines grid column templates that render one SPListItem field per data row of an SPGridView.
 * FieldTemplate creates a control in InstantiateIn for Item rows only and hooks that control's
 * DataBinding event. When the row binds, uc_DataBinding walks from the control to its
 * SPGridViewRow, then to the row's SPDataSourceViewResultItem, then to the wrapped SPListItem. It
 * stores these in protected properties and calls the subclass's DataBinding to fill the control.
 * Each subclass picks a control type and a rendering rule: generic HTML values with edit-link,
 * thumbnail and date cases, Yes/No or an image, a file-type icon, lookup and URL links, and
 * multi-choice text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Prirador.RelatedItems.Services;

namespace Prirador.RelatedItems
{
    internal abstract class FieldTemplate : ITemplate
    {
        public string InternalName { get; set; }

        public ListItemType ItemType { get; set; }

        /// <summary>
        /// Control and the three properties below are reset from the sender on every binding. They
        /// describe the row currently being bound and are only meaningful inside DataBinding.
        /// </summary>
        protected Control Control { get; set; }

        protected SPGridViewRow GridRow { get; set; }

        protected SPDataSourceViewResultItem DataItem { get; set; }

        protected SPListItem ListItem { get; set; }

        public void InstantiateIn(Control container)
        {
            // Header, footer and other row types get no control, so their cells stay empty.
            if (ItemType == ListItemType.Item)
            {
                var control = GetControl();
                control.DataBinding += uc_DataBinding;
                container.Controls.Add(control);
                // Runs after the main control is added, so controls a subclass adds here come
                // after it in the same cell.
                OnInstantiate(container);
            }
        }

        protected FieldTemplate(ListItemType type, string internalName)
        {
            ItemType = type;
            InternalName = internalName;
        }

        protected abstract Control GetControl();

        protected virtual void OnInstantiate(Control container) { }

        /// <summary>
        /// Called once per row binding, after Control, GridRow, DataItem and ListItem are set;
        /// implementations read ListItem and fill Control.
        /// </summary>
        protected abstract void DataBinding();

        protected void uc_DataBinding(object sender, EventArgs e)
        {
            // The casts assume the naming container is an SPGridViewRow whose DataItem is an
            // SPDataSourceViewResultItem wrapping an SPListItem. Any other arrangement throws
            // InvalidCastException here.
            Control = (Control)sender;
            GridRow = (SPGridViewRow)Control.NamingContainer;
            DataItem = (SPDataSourceViewResultItem)GridRow.DataItem;
            ListItem = (SPListItem)DataItem.ResultItem;
            DataBinding();
        }

        internal static string GetCtxId(SPList list)
        {
            // Reads the first four bytes of the list GUID as an Int32 and returns its absolute
            // value as a decimal string. MenuFieldTemplate appends this number to ctx to name the
            // list's client context.
            return Math.Abs(BitConverter.ToInt32(list.ID.ToByteArray(), 0)).ToString();
        }

    }

    internal class GenericFieldTemplate : FieldTemplate
    {
        private bool _allowAjax;
        private List<string> _postLoadActions;
        public GenericFieldTemplate(ListItemType type, string internalName, List<string> postLoadActions, bool allowAjax= false)
            : base(type, internalName)
        {

            _postLoadActions = postLoadActions;
            _allowAjax = allowAjax;
        }

        protected override Control GetControl()
        {
            return new Literal();
        }

        protected override void DataBinding()
        {
            Literal label = (Literal)Control;
            try
            {

                // The Edit column renders an edit icon link to the list's edit form with ?ID= and
                // the item ID, instead of a field value.
                if (InternalName == "Edit")
                {
                    ((WebControl)label.Parent).CssClass = "ms-vb-icon";
                    if (ListItem.ParentList is SPDocumentLibrary)
                    {
                        var lib = ListItem.ParentList as SPDocumentLibrary;
                        // Document libraries call STSNavigateWithCheckoutAlert. It receives the
                        // library's force-checkout flag as 1 or 0, plus the file URL and the web
                        // URL, each URL-encoded and then script-encoded for a quoted script
                        // argument. Other lists use GoToLink with a full URL made by the site.
                        label.Text = string.Format(
                            "<a onclick=\"STSNavigateWithCheckoutAlert(this.href, '{2}','0','{3}','{4}') ;return false;\" href=\"{0}\" target=_self>" +
                            "<img border=0 alt=\"{1}\" src=\"/_layouts/images/edititem.gif\"></a>",
                            ListItem.ParentList.Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl + "?ID=" +
                            ListItem.ID, "Change", lib.ForceCheckout ? "1" : "0",
                            SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(ListItem.File.ServerRelativeUrl)),
                            SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(ListItem.Web.Url)));
                    }
                    else
                        label.Text =
                            string.Format(
                                "<a onclick=\"GoToLink(this);return false;\" href=\"{0}\" target=_self>" +
                                "<img border=0 alt=\"{1}\" src=\"/_layouts/images/edititem.gif\"></a>",
                                SPContext.Current.Site.MakeFullUrl(ListItem.ParentList.Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl) + "?ID=" +
                                ListItem.ID, "Change");
                }
                else if (InternalName == "Thumbnail")
                {
                    // Example: a value of sites/pics/photo.jpg gives tempStr /photo.jpg, then
                    // photo_jpg.jpg, and the final src /sites/pics/_t/photo_jpg.jpg. A null value,
                    // or one with no slash (where LastIndexOf returns -1), throws, and the catch
                    // shows the error icon.
                    var pictureName = ListItem["RequiredField"].ToString();
                    var tempStr = pictureName.Substring(pictureName.LastIndexOf("/", StringComparison.Ordinal));
                    tempStr = Path.GetFileNameWithoutExtension(tempStr) + "_" +
                              Path.GetExtension(tempStr).Replace(".", "") + Path.GetExtension(tempStr);
                    pictureName = "/" + pictureName.Substring(0, pictureName.LastIndexOf("/", StringComparison.Ordinal)) + "/_t/" + tempStr;
                    label.Text = string.Format("<img src=\"{0}\"/>", SPHttpUtility.HtmlEncode(pictureName));
                }
                else
                {
                    // Other columns render the field's own HTML for the value; a null item value
                    // leaves the literal empty.
                    var field = ListItem.Fields.GetFieldByInternalName(InternalName);
                    if (ListItem[InternalName] != null)
                    {
                        label.Text = field.GetFieldValueAsHtml(ListItem[InternalName]);
                        switch (field.Type)
                        {
                            // The HTML value is replaced by the date formatted in the web's
                            // locale. The format is "g" (short date and time) when the field
                            // displays date and time, otherwise "d" (short date).
                            case SPFieldType.DateTime:
                                var date = (DateTime)ListItem[InternalName];
                                var datefield = (SPFieldDateTime)field;
                                var test = date.ToString(datefield.DisplayFormat == SPDateTimeFieldFormatType.DateTime ? "g" : "d", SPContext.Current.Web.Locale);
                                label.Text = test;
                                break;
                            case SPFieldType.Calculated:
                                // A calculated field with a date result has its HTML text parsed
                                // back to a DateTime, converted from the web's time zone to UTC,
                                // and reformatted as above. Other calculated outputs, and empty
                                // text, keep the HTML value.
                                if (((SPFieldCalculated)field).OutputType == SPFieldType.DateTime && !string.IsNullOrEmpty(label.Text))
                                {
                                    var date1 = SPContext.Current.Web.RegionalSettings.TimeZone.LocalTimeToUTC(DateTime.Parse(label.Text));
                                    var calculated = (SPFieldCalculated)field;
                                    label.Text = date1.ToString(calculated.DateFormat == SPDateTimeFieldFormatType.DateTime ? "g" : "d", SPContext.Current.Web.Locale);
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the branches above is logged, and the cell shows an error icon
                // whose alt text is the HTML-encoded exception message.
                Locator.Logger.Trace(ex);
                label.Text =
                    string.Format(
                        "<img class='ms-cui-img-16by16' src=\"{0}spcommon.png\" style=\"left: -161px;top: -179px;position: absolute;\" alt=\"{1}\"/>",
                        Utils.ImageFolder, SPHttpUtility.HtmlEncode(ex.Message));
            }
        }

    }

    internal class BooleanFieldTemplate : FieldTemplate
    {

        private System.Web.UI.WebControls.Image _img;
        private readonly string _imgUrl;

        public BooleanFieldTemplate(ListItemType type, string internalName, string imgUrl)
            : base(type, internalName)
        {
            _imgUrl = imgUrl;
        }

        protected override Control GetControl()
        {
            return new Label();
        }

        protected override void OnInstantiate(Control container)
        {
            // Added after the label, so it renders after the label in the same cell.
            _img = new System.Web.UI.WebControls.Image();
            container.Controls.Add(_img);
        }

        /// <summary>
        /// With no image URL the label shows Yes or No and the image is hidden. With an image URL,
        /// the label stays empty and the image shows only for true. A null value hides the image
        /// and leaves the label empty.
        /// </summary>
        protected override void DataBinding()
        {
            var label = (Label)Control;
            if (ListItem[InternalName] != null)
            {
                if (string.IsNullOrEmpty(_imgUrl))
                {
                    label.Text = (bool)ListItem[InternalName] ? "Yes" : "No";
                    _img.Visible = false;
                    return;
                }
                if ((bool)ListItem[InternalName])
                {
                    _img.ImageUrl = _imgUrl;
                    return;
                }
                _img.Visible = false;
                return;
            }
            _img.Visible = false;
        }
    }

    /// <summary>
    /// Shows an icon chosen by whether the item is a document library file, a document set, or
    /// anything else.
    /// </summary>
    internal class IconFieldTemplate : FieldTemplate
    {
        /// <summary>
        /// Content type ID tested with IsChildOf to recognise document sets; MenuFieldTemplate uses
        /// it too.
        /// </summary>
        internal static readonly SPContentTypeId DocSetCTID = new SPContentTypeId("0x0120D520");
        private System.Web.UI.WebControls.Image _img;

        public IconFieldTemplate(ListItemType type, string internalName)
            : base(type, internalName) { }

        protected override Control GetControl()
        {
            return new Label();
        }

        protected override void OnInstantiate(Control container)
        {
            _img = new System.Web.UI.WebControls.Image();
            container.Controls.Add(_img);
        }

        protected override void DataBinding()
        {
            var iconName = "icgen.gif";
            if (ListItem.ParentList is SPDocumentLibrary)
            {
                // Items with a file get the file's own icon; items whose content type derives from
                // DocSetCTID get the document set icon.
                if (ListItem.File != null)
                    iconName = ListItem.File.IconUrl;
                else if (ListItem.ContentType.Id.IsChildOf(DocSetCTID))
                    iconName = "icdocset.gif";
            }
            // The chosen name is placed under /_layouts/images/. Items outside document libraries,
            // and library items that are neither files nor document sets, keep icgen.gif.
            _img.ImageUrl = string.Format("/_layouts/images/{0}", iconName);
        }
    }

    internal class LookupFieldTemplate : FieldTemplate
    {
        private readonly string _dispFormUrl;

        public LookupFieldTemplate(ListItemType type, string dispFormUrl, string internalName) : base(type, internalName)
        {
            _dispFormUrl = dispFormUrl;
        }

        protected override Control GetControl()
        {
            return new UrlControl();
        }

        /// <summary>
        /// Builds a "url, text" string that UrlControl parses as an SPFieldUrlValue. Example: with
        /// _dispFormUrl ending in ?ID= and a lookup value of 5;#Alpha, UrlValue becomes that URL
        /// followed by 5, Alpha.
        /// </summary>
        protected override void DataBinding()
        {
            var urlCtrl = (UrlControl)Control;
            if (ListItem[InternalName] != null)
            {
                var field = ListItem.Fields.GetFieldByInternalName(InternalName);
                string url;
                var value = ListItem[InternalName].ToString();
                if (field is SPFieldUser)
                {
                    // For user fields the link text is the resolved user's name. If reading User
                    // throws, the raw field value is used as the text instead.
                    var fieldUserValue = new SPFieldUserValue(SPContext.Current.Web, value);
                    try
                    {
                        url = string.Format("{0}{1}, {2}", _dispFormUrl, fieldUserValue.LookupId, fieldUserValue.User.Name);
                    }
                    catch
                    {
                        url = string.Format("{0}{1}, {2}", _dispFormUrl, fieldUserValue.LookupId, value);
                    }
                }
                else
                {
                    var fieldLookupValue = new SPFieldLookupValue(value);
                    url = string.Format("{0}{1}, {2}", _dispFormUrl, fieldLookupValue.LookupId, fieldLookupValue.LookupValue);
                }
                // A null field value leaves UrlValue unset, so the control renders an empty
                // hyperlink.
                urlCtrl.UrlValue = url;
            }
        }
    }


    internal class MultiChoiceTemplate : FieldTemplate
    {
        public MultiChoiceTemplate(ListItemType type, string internalName)
            : base(type, internalName)
        {
        }

        protected override Control GetControl()
        {
            return new Label();
        }

        protected override void DataBinding()
        {
            var label = (Label)Control;
            if (ListItem[InternalName] != null)
            {
                // Example: ;#Red;#Blue;# becomes "; Red; Blue; ", and trimming the leading and
                // trailing separators gives "Red; Blue" before HTML encoding.
                var mls = ListItem[InternalName].ToString().Replace(";#", "; ");
                if (mls.StartsWith("; ")) mls = mls.Substring(2);
                if (mls.EndsWith("; ")) mls = mls.Remove(mls.Length - 2);
                label.Text = SPHttpUtility.HtmlEncode(mls);
            }
        }
    }

    internal class UrlFieldTemplate : FieldTemplate
    {
        public UrlFieldTemplate(ListItemType type, string internalName)
            : base(type, internalName)
        {
        }

        protected override Control GetControl()
        {
            return new UrlControl();
        }

        protected override void DataBinding()
        {
            var urlCtrl = (UrlControl)Control;
            if (ListItem[InternalName] != null)
            {
                // The raw value is passed unchanged; UrlControl splits it as "url, description".
                urlCtrl.UrlValue = ListItem[InternalName].ToString();
            }
        }
    }


}
