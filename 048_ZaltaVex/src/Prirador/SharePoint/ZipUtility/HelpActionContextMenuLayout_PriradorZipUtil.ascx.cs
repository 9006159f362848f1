/*
 * Adds an extract entry to list view item menus for ZIP files. When the control sits inside an
 * XsltListViewWebPart, it registers a client script that defines Custom_AddDocLibMenuItems. That
 * script opens the unzip layouts page in a modal dialog, or by navigation when dialogs are off,
 * and refreshes the page after an OK result.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.ZipUtility
{
    public class ActionUnzipContextMenu : System.Web.UI.WebControls.WebControl
    {
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Runs in OnInit, ahead of the resource lookup made during OnLoad.
            ZipUtilityHelper.SetCurrentLocalization("1033.English");         
        }

        protected override void OnLoad(EventArgs e)
        {
            // Forces CreateChildControls now, so the script is registered during load.
            this.EnsureChildControls();
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            var parent = GetParentXsltListViewWebPart(Parent);
            // Outside a list view web part nothing is registered, and base.CreateChildControls is
            // not called either.
            if (parent != null)
            {
                var lName = parent.ListName;

                // The doubled quotes around actionUrl close and reopen the JavaScript string this
                // text is later placed in, so the client's own actionUrl variable is joined into
                // the action code at run time.
                var dialogJs =
                    @"function VZU_onReturnCallback(dialogResult, returnValue)
					{
						if(dialogResult === SP.UI.DialogResult.OK)
						{
							 SP.UI.ModalDialog.RefreshPage(SP.UI.DialogResult.OK);
						}
					}

					var actionUrl = '"" + actionUrl + ""';

					if(UseDialogsForFormsPages(actionUrl))
					{
						var options = {              
							url: actionUrl,
							title: 'Unpack archive',
							allowMaximize: true,
                           showClose: true,
							width: 667,
							height: 480,
							dialogReturnValueCallback: VZU_onReturnCallback
							};
			   
						SP.UI.ModalDialog.showModalDialog(options);
					}
					else
					{
						STSNavigate(actionUrl);
					}";

                // JavaScript string literals cannot span lines, so the text is flattened before it
                // is embedded in a double-quoted literal.
                dialogJs = dialogJs.Replace(Environment.NewLine, " ");

                // Registered under a fixed type and key, so several list views on one page add the
                // function only once.
                Page.ClientScript.RegisterClientScriptBlock(typeof(ActionUnzipContextMenu),
                    "ActionUnzipContextMenu",
                    @"function Custom_AddDocLibMenuItems(m, ctx) {" + Environment.NewLine +
						  @"if(HasRights(0x0, 0x4)) { var _curExt = null;" + Environment.NewLine +
						  @"if(itemTable!=null){ _curExt = GetAttributeFromItemTable(itemTable, ""Ext"", ""FileType""); if(_curExt!=null) _curExt = _curExt.toUpperCase(); if(_curExt!=""ZIP"") return; } else {return;}" + Environment.NewLine +
						  @"var actionUrl = ctx.HttpRoot + ""/_layouts/PriradorZipUtility/PriradorUnzipPage.aspx?listId="" + ctx.listName + ""&itemId="" + currentItemID +""&Source="" + GetSource() ;" + Environment.NewLine +
						  @"var action = """ + dialogJs + @""";" + Environment.NewLine +
						  @"CAMOpt(m, """ + ZipUtilityHelper.GetCurrentResource("ExtractFiles") + @""", action, """ + SPContext.Current.Web.Url +
						  @"/_layouts/15/images/PriradorZipUtility/extr16.png"", null, " + 100 + ");" + Environment.NewLine +
						  @"CAMSep(m);" + Environment.NewLine +
						  @"}" + Environment.NewLine +
						  @"}", true);

                base.CreateChildControls();
            }
        }

        private bool EnsureListIsAttachable(string list)
        {
            var attachableList = SPContext.Current.Web.Lists[new Guid(list)];
            return attachableList.EnableAttachments;
        }

        /// <summary>
        /// Walks up from c and returns the first control, c itself included, that is an
        /// XsltListViewWebPart, or null at the top of the tree.
        /// </summary>
        private XsltListViewWebPart GetParentXsltListViewWebPart(Control c)
        {
            var xslWP = c as XsltListViewWebPart;
            if(xslWP != null)
            {
                return (XsltListViewWebPart) c;
            }
            if (c.Parent == null)
            {
                return null;
            }
            return GetParentXsltListViewWebPart(c.Parent);
        }
    }
}
