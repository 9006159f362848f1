/*
 * Builds the command cell of a grid row bound to a list item: an edit hyperlink that opens an add
 * form through client script, and a delete link button that posts back after a browser confirm.
 * GetControl creates both controls when the row is instantiated. DataBinding is called by the
 * FieldTemplate base once the row's SPListItem is known, and fills in the URL, the script and the
 * command argument. The delete click goes to the handler supplied by the caller.
 */
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Literal = System.Web.UI.WebControls.Literal;

namespace Prirador.RelatedItems
{
    internal class CommandTemplateEx : FieldTemplate
    {
        /// <summary>
        /// These two fields are overwritten on every GetControl call. Each row's DataBinding must
        /// therefore run before the next row is instantiated, or it would set another row's links.
        /// </summary>
        private HyperLink _editBtn;
        private LinkButton _dellBtn;
        private readonly string _contentType;
        private readonly string _fieldName;
        private readonly string _btnId;
        private readonly string _hfId;
        private int _relatedId;
        private readonly System.EventHandler _onDelClick;

        /// <summary>
        /// Because ListItemType.Item is passed to the base, InstantiateIn always builds the
        /// controls for this template.
        /// </summary>
        public CommandTemplateEx(string contentType, string fieldName, int id, string hfId, string refreshId, System.EventHandler onDelClick)
            : base(ListItemType.Item, fieldName)
        {
            _contentType = contentType;
            _fieldName = fieldName;
            _relatedId = id;
            _btnId = refreshId;
            _hfId = hfId;
            _onDelClick = onDelClick;
        }

        protected override Control GetControl()
        {
            var container = new HtmlGenericControl("div");
            container.Style.Add("white-space", "nowrap");
            _editBtn = new HyperLink();
            _editBtn.Style.Add("margin", "2px");
            _editBtn.Text = EditImage;
            container.Controls.Add(_editBtn);

            _dellBtn = new LinkButton();
            _dellBtn.Style.Add("margin", "2px");
            _dellBtn.Controls.Add(new Literal { Text = DelImage });
            _dellBtn.Click += _onDelClick;
            container.Controls.Add(_dellBtn);
            return container;
        }

        private const string EditImage =
           "<span unselectable=\"on\" class=\"ms-cui-ctl-iconContainer\"><span unselectable=\"on\" class=\"ms-cui-img-16by16 ms-cui-img-cont-float\"><img unselectable=\"on\" alt=\"Edit\" Title=\"Edit\" src=\"/_layouts/15/1033/images/formatmap16x16.png?rev=40\" style=\"top:-217px;left:-217px;\"></span></span>";

        private const string DelImage =
            "<span unselectable=\"on\" class=\"ms-cui-ctl-iconContainer\"><span unselectable=\"on\" class=\"ms-cui-img-16by16 ms-cui-img-cont-float\"><img unselectable=\"on\" alt=\"Delete\" Title=\"Delete\" src=\"/_layouts/15/1033/images/formatmap16x16.png?rev=40\" style=\"top:-180px;left:-289px;\"></span></span>";

        protected override void DataBinding()
        {
            var list = ListItem.ParentList;
            // Points at the add form under the layouts folder of the current compatibility level,
            // carrying the parent list ID and the content type given to the constructor.
            var urlString = string.Format("{0}/_layouts/{1}/prirador.relateditems/addform.aspx?list={2}&ContentTypeId={3}",
                SPContext.Current.Web.Url, SPUtility.ContextCompatibilityLevel, list.ID, _contentType);

            // The order matches placeholders {0} to {5} in the onClick script below. The two names
            // are script-encoded because they sit inside quoted JavaScript strings; the IDs are
            // inserted as given.
            var data = new List<object>
            {
                SPEncode.ScriptEncode(list.Title),
                SPEncode.ScriptEncode(_fieldName),
                _relatedId,
                _hfId,
                _btnId,
                ListItem.ID
            };

            _editBtn.NavigateUrl = urlString;
            // Returning false keeps the browser from following NavigateUrl, so only
            // relManager.editItem handles the click.
            _editBtn.Attributes.Add("onClick",
                string.Format("relManager.editItem(event, this, '{0}', '{1}',{2},'{3}','{4}', {5}); return false;", data.ToArray()));
            // The postback handler can read this as id# plus the item ID, for example id#42 for
            // item 42.
            _dellBtn.CommandArgument = string.Format("id#{0}", ListItem.ID);
            // If the user cancels, confirm returns false and no postback happens, so _onDelClick
            // is not raised.
            _dellBtn.OnClientClick = "return confirm('Are you sure you want to send the item(s) to the site Recycle Bin?');";
        }
    }
}
