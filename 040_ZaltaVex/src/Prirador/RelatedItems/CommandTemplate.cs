/*
 * Renders the command cell of the related-items grid: an edit link and a delete button for each
 * row. GetControl builds the two controls when the cell is created, then DataBinding fills them
 * from DataItem. The edit link points to the add/edit dialog page and, on click, runs
 * relManager.editNewItem instead of navigating. The delete button carries the row id as its
 * command argument and raises the handler passed in by the grid owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Prirador.RelatedItems
{
    internal class CommandTemplate : FieldTemplateBase
    {
        private HyperLink _editBtn;
        private LinkButton _dellBtn;

        private readonly SPList _list;
        private readonly string _contentType;
        private readonly string _fieldName;
        private readonly string _btnId;
        private readonly string _hfId;
        private readonly EventHandler _onDelClick;
        /// <summary>
        /// Icon markup placed inside the links; both icons use the same sprite image with different
        /// offsets.
        /// </summary>
        private const string EditImage = @"<span unselectable=""on"" class=""ms-cui-ctl-iconContainer""><span unselectable=""on"" class=""ms-cui-img-16by16 ms-cui-img-cont-float""><img unselectable=""on"" alt=""Edit"" Title=""Edit"" src=""/_layouts/15/1033/images/formatmap16x16.png?rev=40"" style=""top:-217px;left:-217px;""></span></span>";
        private const string DelImage = @"<span unselectable=""on"" class=""ms-cui-ctl-iconContainer""><span unselectable=""on"" class=""ms-cui-img-16by16 ms-cui-img-cont-float""><img unselectable=""on"" alt=""Delete"" Title=""Delete"" src=""/_layouts/15/1033/images/formatmap16x16.png?rev=40"" style=""top:-180px;left:-289px;""></span></span>";

        /// <summary>
        /// refreshId is stored as _btnId; it and hfId are passed to the client script unchanged as
        /// element ids.
        /// </summary>
        public CommandTemplate(SPList list, string contentType, string fieldName, string hfId, string refreshId, EventHandler onDelClick)
            : base(list, "InternalCmdRelatedItems")
        {
            _list = list;
            _contentType = contentType;
            _fieldName = fieldName;
            _btnId = refreshId;
            _hfId = hfId;
            _onDelClick = onDelClick;
        }

        protected override Control GetControl()
        {
            var targetDiv = new HtmlGenericControl("div");
            targetDiv.Style.Add("white-space", "nowrap");

            _editBtn = new HyperLink();
            _editBtn.Style.Add("margin", "2px");
            _editBtn.Text = EditImage;
            targetDiv.Controls.Add(_editBtn);

            _dellBtn = new LinkButton();
            _dellBtn.Style.Add("margin", "2px");
            _dellBtn.Controls.Add(new Literal { Text = DelImage });
            // Every row shares this handler; rows are told apart by the CommandArgument set in
            // DataBinding.
            _dellBtn.Click += _onDelClick;
            targetDiv.Controls.Add(_dellBtn);

            return targetDiv;
        }

        protected override void DataBinding()
        {
            // The href is a working dialog URL built from the web URL, the layouts compatibility
            // level, the list id and the content type, while the onClick script returns false to
            // stop navigation.
            var url =
                 string.Format("{0}/_layouts/{1}/prirador.relateditems/addform.aspx?list={2}&ContentTypeId={3}",
                 SPContext.Current.Web.Url, SPUtility.ContextCompatibilityLevel, _list.ID, _contentType);
            var par = new List<object>()
                          {
                              SPEncode.ScriptEncode(_list.Title),
                              SPEncode.ScriptEncode(_fieldName),
                              _hfId,
                              _btnId,
                              DataItem.Id
                          };
            _editBtn.NavigateUrl = url;
            // List title and field name are script-encoded because they sit in single-quoted JS
            // arguments; DataItem.Id goes in unquoted as a number, so Id 4 yields "..., 4); return
            // false;".
            _editBtn.Attributes.Add("onClick", string.Format("relManager.editNewItem(event, this, '{0}', '{1}','{2}','{3}', {4}); return false;", par.ToArray()));
            // Item 4 yields "id#4", so the delete handler must strip the "id#" prefix to get the
            // row id.
            _dellBtn.CommandArgument = string.Format("id#{0}", DataItem.Id);
        }
    }
}
