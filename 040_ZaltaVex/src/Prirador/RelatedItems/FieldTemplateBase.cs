/*
 * Grid column templates for rows bound to NewItem objects rather than list items; each renders a
 * named field using the SPList given to its constructor. FieldTemplateBase creates the control for
 * every row type and hooks its DataBinding event. On binding it takes the NewItem from the row's
 * DataItem and then calls the subclass's DataBinding. TextTemplate formats the value through the
 * matching list field's HTML renderer, with date, calculated-date and user handling.
 * BooleanTemplate shows Yes or No with an optional image.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Prirador.RelatedItems.Model;
using Prirador.RelatedItems.Services;
using Image = System.Web.UI.WebControls.Image;
using System;
using System.Linq;
using System.Text;

namespace Prirador.RelatedItems
{
    internal abstract class FieldTemplateBase : ITemplate
    {
        public string InternalName { get; set; }
        protected SPList List { get; private set; }

        protected Control Control { get; set; }

        protected SPGridViewRow GridRow { get; set; }

        protected NewItem DataItem { get; set; }

        public void InstantiateIn(Control container)
        {

            // Unlike FieldTemplate, there is no row-type check, so every row this template is
            // instantiated in gets a control.
            var control = GetControl();
            control.DataBinding += OnDataBinding;
            container.Controls.Add(control);
            OnInstantiate(container);

        }

        protected abstract Control GetControl();

        protected virtual void OnInstantiate(Control container) { }

        internal FieldTemplateBase(SPList list, string internalName)
        {
            InternalName = internalName;
            List = list;
        }


        protected abstract void DataBinding();

        protected void OnDataBinding(object sender, EventArgs e)
        {
            // The casts assume an SPGridViewRow naming container whose DataItem is a NewItem;
            // anything else throws InvalidCastException.
            Control = (Control)sender;
            GridRow = (SPGridViewRow)Control.NamingContainer;
            DataItem = (NewItem)GridRow.DataItem;
            DataBinding();
        }
    }

    internal class TextTemplate : FieldTemplateBase
    {

        public TextTemplate(SPList list, string internalName)
            : base(list, internalName)
        { }

        protected override Control GetControl()
        {
            return new Literal();
        }

        protected override void DataBinding()
        {
            var literal = (Literal)Control;
            // An entry has a Name and a Value, and a null entry leaves the literal empty. Title
            // and LinkTitle columns fall back to each other so that either name finds the title.
            var fd = DataItem[InternalName];
            if (InternalName == "Title" || InternalName == "LinkTitle")
            {
                if (fd == null) fd = DataItem["Title"];
                if (fd == null) fd = DataItem["LinkTitle"];
            }
            try
            {
                // First throws when no field matches, which lands in the catch.
                if (fd != null)
                {
                    var field = List.Fields.Cast<SPField>().First(f => f.InternalName == fd.Name);

                    switch (field.Type)
                    {
                        case SPFieldType.Calculated:
                            // Date results are parsed from the HTML, converted from the web's time
                            // zone to UTC, and reformatted with "g" or "d" in the web's locale.
                            literal.Text = field.GetFieldValueAsHtml(fd.Value);
                            if (((SPFieldCalculated)field).OutputType == SPFieldType.DateTime && !string.IsNullOrEmpty(literal.Text))
                            {
                                var date = SPContext.Current.Web.RegionalSettings.TimeZone.LocalTimeToUTC(DateTime.Parse(literal.Text));
                                var calculated = (SPFieldCalculated)field;
                                literal.Text = date.ToString(calculated.DateFormat == SPDateTimeFieldFormatType.DateTime ? "g" : "d", SPContext.Current.Web.Locale);
                            }
                            break;
                        case SPFieldType.DateTime:
                            // An empty date value leaves the literal empty; otherwise the stored
                            // text is parsed and formatted in the web's locale.
                            if (string.IsNullOrEmpty(fd.Value)) break;
                            var date1 = DateTime.Parse(fd.Value);
                            var datefield = (SPFieldDateTime)field;
                            var test = date1.ToString(datefield.DisplayFormat == SPDateTimeFieldFormatType.DateTime ? "g" : "d", SPContext.Current.Web.Locale);
                            literal.Text = test;
                            break;
                        case SPFieldType.User:
                            // Each user from the stored value is resolved through
                            // Utils.EnsurePeople. Users that come back null are dropped, and the
                            // rest are joined as ID;#Name pairs, for example 3;#Alpha;#7;#Beta for
                            // users 3 and 7, which the user field then renders as HTML.
                            var users = Utils.GetUsersData((SPFieldUser)field, fd.Value);
                            var sb = new StringBuilder();
                            foreach (var user in users)
                            {
                                var usr = Utils.EnsurePeople(SPContext.Current.Web, user);
                                if (usr != null)
                                {
                                    if (sb.Length > 0) sb.Append(";#");
                                    sb.AppendFormat("{0};#{1}", usr.ID, usr.Name);
                                }
                            }
                            literal.Text = field.GetFieldValueAsHtml(sb.ToString());
                            break;
                        default:
                            literal.Text = field.GetFieldValueAsHtml(fd.Value);
                            break;
                    }

                }
            }
            catch (Exception ex)
            {
                // The message is also put in title, so it appears on hover.
                Locator.Logger.Trace(ex);
                literal.Text =
                    string.Format(
                        "<img class='ms-cui-img-16by16' src=\"{0}spcommon.png\" style=\"left: -161px;top: -179px;position: absolute;\" alt=\"{1}\" title=\"{1}\"/>",
                        Utils.ImageFolder, SPHttpUtility.HtmlEncode(ex.Message));
            }
        }
    }

    internal class BooleanTemplate : FieldTemplateBase
    {
        private Image _img;
        private readonly string _imgUrl;

        public BooleanTemplate(SPList list, string internalName, string imageUrl)
            : base(list, internalName)
        {
            _imgUrl = imageUrl;
        }

        protected override Control GetControl()
        {
            return new Label();
        }

        protected override void OnInstantiate(Control container)
        {
            base.OnInstantiate(container);
            // The image starts hidden with its URL already set, so DataBinding only has to switch
            // Visible.
            _img = new Image { ImageUrl = _imgUrl, Visible = false };
            container.Controls.Add(_img);
        }

        protected override void DataBinding()
        {
            var label = (Label)Control;
            var fd = DataItem[InternalName];
            // A null or empty value leaves the label empty and the image hidden. bool.TryParse
            // ignores case; any other text yields false and shows No. The label always shows Yes
            // or No here, and the image appears only for true with a non-empty URL.
            if (fd != null && !string.IsNullOrEmpty(fd.Value))
            {
                bool b;
                bool.TryParse(fd.Value, out b);
                _img.Visible = b && !string.IsNullOrEmpty(_imgUrl);
                label.Text = b ? "Yes" : "No";
            }
        }
    }
}
