/*
 * Web service operation that queues an InfoPath form for conversion to PDF. It resolves the source
 * form to an absolute URL and derives a .pdf name from the form's file name. It then builds the
 * destination URL inside a list or folder and adds the task to the converting-tasks list with
 * elevated privileges. Each site it opens is checked for the caller's authorization first.
 */
using System;
using Microsoft.SharePoint;
using Prirador.SharePoint.Activities.v4.ServiceModel.Contracts;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.InfoPathProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base;
using System.ServiceModel.Activation;
using Prirador.SharePoint.Activities.v4.InfoPath.Converting.Model;
using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.Converting;
using Microsoft.SharePoint.Taxonomy;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services {
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class InfoPathProcessing : LicensedService, IInfoPathProcessing {
        public void CreateConvertInfoPathTask(ConvertInfoPathTaskModel postData) {
            ValidatePostData(postData);
            InfoPathConvertTask convertTask = new InfoPathConvertTask();
            // The requested view name travels with the task as AddinInfo.
            convertTask.AddinInfo = postData.ViewName;
            string itemName = string.Empty;
            using (SPSite site = SPServiceHelper.CreateSite(postData.SourceSiteURL))
            using (SPWeb web = site.OpenWeb()) {
                Validation.CheckAuthorization(web);
                convertTask.SourceURL=postData.SourceItem;

                // A numeric SourceItem is an item ID in SourceList, which must be a library, and
                // the item's encoded absolute URL becomes the source. A relative SourceItem is
                // made absolute against the source web; an absolute one is kept as it is.
                if (Validation.IsNumber(postData.SourceItem)) {
                    ListDataRepository listRep = new ListDataRepository(web, postData.SourceList);
                    if (listRep.IsLibrary) {
                        SPListItem item = listRep.GetItem(int.Parse(postData.SourceItem));
                        convertTask.SourceURL = item[SPBuiltInFieldId.EncodedAbsUrl].ToString();
                    } else {
                        throw new Exception("The source list must be a library");
                    }
                }else if(!Validation.isAbsoluteURL(postData.SourceItem)) {
                    convertTask.SourceURL = web.BuildAbsoluteURL(postData.SourceItem);
                }

                
                SPFile sourceFile = web.GetFile(convertTask.SourceURL);
                Validation.FileExists(sourceFile);
                // The form file must exist. The name's ".xml" is swapped for ".pdf", so form.xml
                // becomes form.pdf.
                itemName = sourceFile.Name.Replace(".xml", ".pdf");
            }

            #region DestinationURL

            // An absolute DestinationList is only checked for access and is then used directly as
            // the folder URL. Otherwise the list is looked up in DestinationSite and its root
            // folder URL is used.
            if (Validation.isAbsoluteURL(postData.DestinationList)) {
                using (SPSite site = SPServiceHelper.CreateSite(postData.DestinationList))
                using (SPWeb web = site.OpenWeb()) {
                    Validation.CheckAuthorization(web);
                }
                convertTask.DestinationURL = string.Format("{0}/{1}", postData.DestinationList, itemName);
            } else {
                using (SPSite site = SPServiceHelper.CreateSite(postData.DestinationSite))
                using (SPWeb web = site.OpenWeb()) {
                    Validation.CheckAuthorization(web);
                    ListDataRepository listRep = new ListDataRepository(web, postData.DestinationList);
                    convertTask.DestinationURL = string.Format("{0}/{1}", listRep.GetRootFolderURL(), itemName);
                }
            }

            #endregion

            // The task is written with elevated privileges, after all the checks above have run as
            // the caller.
            SPSecurity.RunWithElevatedPrivileges(() => {

                using (ConvertingTasksList tasksList = new ConvertingTasksList(true)) {
                    tasksList.AddTask(convertTask);
                }
            });
        }
    }
}
