/*
 * Registers a browser startup script that takes over the click of the page element with id
 * 'idHomePageNewDocument' and sends the user to the bulk upload page for one list. The upload page
 * opens in a SharePoint modal dialog when UseDialogsForFormsPages allows it, and otherwise the
 * browser navigates to it.
 */
namespace Prirador.SharePoint.FileUploaderWeb
{
    using System;
    using System.Web.UI;

    static class ReplaceSharePointUtility
    {
        /// <summary>
        /// Does nothing to the element if it is absent from the rendered page, because the script
        /// checks for null before it attaches the handler.
        /// </summary>
        public static void OverrideAddDocumentLinkButton(Page page, string serverRelativeUrl, string listId)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            // serverRelativeUrl is joined directly to '_layouts/15/...', so it needs a trailing
            // slash: '/sites/a/' gives '/sites/a/_layouts/15/...'. Both arguments are placed as-is
            // inside single-quoted script literals. The type and key pair registers the script
            // once per page, so a second call adds nothing. The final true wraps the code in
            // script tags. The handler returns false to cancel the element's own navigation. An OK
            // result from the dialog refreshes the page.
            page.ClientScript.RegisterStartupScript(typeof(ReplaceSharePointUtility), "OverrideAddDocumentLinkButton", "var idHomePageNewDocumentElement =  document.getElementById('idHomePageNewDocument'); " + Environment.NewLine +
            " if(idHomePageNewDocumentElement!=null) {" + Environment.NewLine +
            "idHomePageNewDocumentElement.onclick = function(){ " + Environment.NewLine +
            "var ctx = SP.ClientContext.get_current();" + Environment.NewLine +
            "var site='" + serverRelativeUrl + "'; " + Environment.NewLine +
            "var pageUrl = site + '_layouts/15/Prirador.SharePoint.FileUploader/Upload.aspx?List=" + listId + "';" + Environment.NewLine +
            "pageUrl = pageUrl + '&Source=' + GetSource();" + Environment.NewLine +
            Environment.NewLine +Environment.NewLine+
            @"if(UseDialogsForFormsPages(pageUrl))" + Environment.NewLine +
            "{" + Environment.NewLine +
            "var options = {            " + Environment.NewLine +
            "\turl: pageUrl," + Environment.NewLine +
            "   title: 'Bulk File Upload'," + Environment.NewLine +
            "   allowMaximize: true," + Environment.NewLine +
            "   showClose: true," + Environment.NewLine +
            "   width: 667," + Environment.NewLine +
            "   height: 480," + Environment.NewLine +
            "\tdialogReturnValueCallback: function onReturnCallback(dialogResult, returnValue)" + Environment.NewLine +
            "{" + Environment.NewLine +
            "\tif(dialogResult === SP.UI.DialogResult.OK)" + Environment.NewLine +
            "\t{" + Environment.NewLine +
            "         SP.UI.ModalDialog.RefreshPage(SP.UI.DialogResult.OK);" + Environment.NewLine +
            "    }" + Environment.NewLine +
            "}," + Environment.NewLine +
            "};" + Environment.NewLine +Environment.NewLine+
            "SP.UI.ModalDialog.showModalDialog(options);" + Environment.NewLine +
            "} else {" + Environment.NewLine +
            "\tSTSNavigate(pageUrl);" + Environment.NewLine+
            "}" + Environment.NewLine +
            "return false;" + Environment.NewLine +
            "};" + Environment.NewLine +
            "}", true);
        }

    }
}
