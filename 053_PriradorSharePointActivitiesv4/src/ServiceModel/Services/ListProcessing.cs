/*
 * Implements the list service operations over SharePoint: querying items, creating and updating
 * items, managing folders and attachments, and copying or moving documents, folders, attachments
 * and items. Most operations validate the request and open the site and web from the request URL
 * with SPServiceHelper. They call CheckAuthorization on the web and wrap a ListDataRepository for
 * the target list. Writes run inside RunUnsafeUpdates, and the site and web are disposed by using
 * blocks when each call ends. Copy and move work is handed to CopyMover or ListItemCopier.
 */
using Microsoft.SharePoint;
using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.ServiceModel.Contracts;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Response;
using Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base;
using System;
using System.Collections.Generic;
using System.ServiceModel.Activation;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services
{
    /// <summary>
    /// Provides operations to work with Share Point lists
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class ListProcessing : LicensedService, IListProcessing
    {
        /// <summary>
        /// Gets the list items by camltype.
        /// </summary>
        /// <param name="postData">The post data.</param>
        /// <returns></returns>
        public ListItemsCollectionModel GetListItems(ListItemsRequestModel postData)
        {
            // Validation comes first so a rejected request opens no site.
            ValidatePostData(postData);

            var retModel = new ListItemsCollectionModel();

            List<string> urls = postData.GetSiteURLsAsList();

            // A list GUID identifies one list in one web, so it is refused when the request names
            // more than one site.
            if (urls.Count > 1 && postData.TargetList.isGuid())
            {
                throw new Exception("Guid not supported with multiple sites");
            }

            // Results from every site are merged into one model in the order of the URL list.
            foreach (var url in urls)
            {
                using (var site = SPServiceHelper.CreateSite(url))
                {
                    using (var web = site.OpenWeb())
                    {
                        web.CheckAuthorization();

                        // A TargetList that names a list base template makes every list of that
                        // template in the web contribute items. Any other value is resolved to a
                        // single list.
                        if (postData.TargetList.isListBaseTemplate())
                        {
                            var lists = web.GetListsByTemplate(postData.TargetList);
                            foreach(var list in lists)
                            {
                                var repList = new ListDataRepository(list);
                                retModel.AddItems(repList.GetItems(postData.CamlQuery, postData.FolderPath));
                            }
                        }
                        else
                        {
                            // The CAML query and folder path are applied the same way on both
                            // branches.
                            var listRep = new ListDataRepository(web, postData.TargetList);
                            retModel.AddItems(listRep.GetItems(postData.CamlQuery, postData.FolderPath));
                        }
                    }
                }
            }

            return retModel;
        }


        /// <summary>
        /// Copies the move document.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void CopyMoveDocument(CopyMoveRequestModel postData)
        {
            ValidatePostData(postData);

            // The mover is configured from the request and then executed once from the source URL
            // to the destination URL.
            new CopyMover(postData.SiteURL)
            {
                Method = postData.Method,
                Overwrite = postData.Overwrite,
            }.Execute(postData.SourceURL, postData.DestinationURL);
        }

        /// <summary>
        /// Creates the item.
        /// </summary>
        /// <param name="postData">The post data.</param>
        /// <returns></returns>
        public int CreateItem(CreateItemRequestModel postData)
        {
            ValidatePostData(postData);

            // The value stays -1 unless the delegate below assigns the new item's ID.
            var retval = -1;

            using (var site = SPServiceHelper.CreateSite(postData.SiteURL))
            {
                using (var web = site.OpenWeb())
                {
                    web.CheckAuthorization();

                    var listRep = new ListDataRepository(web, postData.TargetList);

                    // The item is created inside RunUnsafeUpdates, and the ID is returned through
                    // the captured variable.
                    web.RunUnsafeUpdates(() =>
                    {
                        retval = listRep.CreateItem(postData.ItemDefinition.FieldValuesDictionary, postData.FolderPath, postData.TriggerEvent);
                    });
                }
            }

            return retval;
        }

        /// <summary>
        /// Updates the item.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void UpdateItem(UpdateItemRequestModel postData)
        {
            ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteURL))
            {
                using (var web = site.OpenWeb())
                {
                    web.CheckAuthorization();

                    var listRep = new ListDataRepository(web, postData.TargetList);

                    // The update is done inside RunUnsafeUpdates, with the TriggerEvent flag
                    // passed straight to the repository.
                    web.RunUnsafeUpdates(() =>
                    {

                        listRep.UpdateItem(postData.ItemID, postData.ItemDefinition.FieldValuesDictionary, postData.TriggerEvent);
                    });
                }
            }
        }

        /// <summary>
        /// Adds the remove folder.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void AddOrRemoveFolder(AddRemoveFolderReuqestModel postData)
        {
            ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteURL))
            {
                using (var web = site.OpenWeb())
                {
                    web.CheckAuthorization();

                    var listRep = new ListDataRepository(web, postData.TargetList);

                    web.RunUnsafeUpdates(() =>
                    {
                        // A Method that is neither Add nor Remove makes the call do nothing and
                        // raise no error.
                        if (postData.Method == AddRemoveMethodType.Add)
                        {
                            listRep.AddFolder(postData.FolderPath);
                        }
                        else if (postData.Method == AddRemoveMethodType.Remove)
                        {
                            listRep.RemoveFolder(postData.FolderPath);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Copies the move folder.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void CopyMoveFolder(CopyMoveRequestModel postData)
        {
            ValidatePostData(postData);


            // Unlike CopyMoveDocument, this passes OnlyContent and the Folders source type, so the
            // URLs are treated as folders.
            new CopyMover(postData.SiteURL)
            {
                Method = postData.Method,
                OnlyContent = postData.OnlyContent,
                Overwrite = postData.Overwrite,
            }.Execute(postData.SourceURL, postData.DestinationURL, CopyMovierSourceType.Folders);
        }

        /// <summary>
        /// Copies the move attachment.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public List<string> CopyMoveAttachment(CopyMoveAttachRequestModel postData)
        {
            ValidatePostData(postData);

            var urls = new List<string>();

            using (var site = SPServiceHelper.CreateSite(postData.SiteURL))
            {
                using (var web = site.OpenWeb())
                {
                    web.CheckAuthorization();
                    
                    var listRep = new ListDataRepository(web, postData.TargetList);
                    // The attachments collection yields file names. The file names are joined to
                    // UrlPrefix to form each source URL.
                    var attachments = listRep.GetItemAttachments(postData.ItemID);
                    var urlPrefix = attachments.UrlPrefix;

                    // One mover is reused for every attachment of the item.
                    var copier = new CopyMover(postData.SiteURL)
                    {
                        Method = postData.Method,
                        Overwrite = postData.Overwrite,
                    }; 

                    foreach (string file in attachments)
                    {
                        copier.Execute(urlPrefix + file, postData.DestinationURL);
                        urls.Add(postData.DestinationURL.TrimEnd(new char[] {'/'}) + "/" + file); 
                    }
                }
            }

            return urls;
        }

        /// <summary>
        /// Gets the attachments.
        /// </summary>
        /// <param name="postData">The post data.</param>
        /// <returns></returns>
        public List<AttachmentModel> GetAttachments(AttachmentsRequestModel postData)
        {
            ValidatePostData(postData);

            var retModel = new List<AttachmentModel>();

            using (var site = SPServiceHelper.CreateSite(postData.SiteURL))
            {
                using (var web = site.OpenWeb())
                {
                    web.CheckAuthorization();

                    var listRep = new ListDataRepository(web, postData.TargetList);
                    // The same prefix and name join as in CopyMoveAttachment builds each file URL.
                    var attachments = listRep.GetItemAttachments(postData.ItemID);
                    var urlPrefix = attachments.UrlPrefix;

                    SPFile file;
                    foreach (string fileName in attachments)
                    {
                        file = web.GetFile(urlPrefix + fileName);
                        // Validation.FileExists runs on each file before its model is built, so
                        // one failing check stops the whole call and returns no partial list.
                        Validation.FileExists(file);

                        retModel.Add(new AttachmentModel(file));
                    }
                }
            }

            return retModel;
        }

        /// <summary>
        /// Adds the attachments.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void AddAttachments(AddAttachmentsRequestModel postData)
        {
            // This request validates itself instead of going through ValidatePostData.
            postData.Validate();

            using (var site = SPServiceHelper.CreateSite(postData.SiteURL))
            {
                using (var web = site.OpenWeb())
                {
                    // Here CheckAuthorization and the item lookup both run inside the
                    // unsafe-updates block, along with the uploads.
                    web.RunUnsafeUpdates(() =>
                    {
                        web.CheckAuthorization();

                        var listRep = new ListDataRepository(web, postData.TargetList);
                        var urls = postData.GetAttachmentURLs();
                        // The item is fetched once and every URL from GetAttachmentURLs is
                        // uploaded to it in turn.
                        var item = listRep.GetItem(postData.ItemID);

                        foreach (var url in urls)
                        {
                            listRep.UploadAttachments(item, url);
                        }                        
                    });
                }
            }
        }


        /// <summary>
        /// Copies the move item.
        /// </summary>
        /// <param name="postData">The post data.</param>
        /// <returns></returns>
        public int CopyMoveItem(CopyMoveItemRequestModel postData)
        {
            // The request validates itself. Source and destination can be different sites, so each
            // web is opened and authorized separately.
            postData.Validate();

            // The value stays -1 unless the copy delegate assigns the new ID.
            int newItemID = -1;

            using (var sourceSite = SPServiceHelper.CreateSite(postData.SourceURL))
            {
                using (var sourceWeb = sourceSite.OpenWeb())
                {
                    sourceWeb.CheckAuthorization();

                    using (var destinationSite = SPServiceHelper.CreateSite(postData.DestinationURL))
                    {
                        using (var destinationWeb = destinationSite.OpenWeb())
                        {
                            destinationWeb.CheckAuthorization();

                            var sourListdRepository = new ListDataRepository(sourceWeb, postData.SourceList);
                            var item = sourListdRepository.GetItem(postData.ItemID);

                            // Only the SPList is taken from the destination repository and handed
                            // to the copier.
                            var destList = new ListDataRepository(destinationWeb, postData.DestinationList).List;
                            
                            var settings = new ListItemCopier.ListItemCopyOptions();
                            // Attachments are always included, while copy or move, overwrite and
                            // workflow triggering come from the request.
                            settings.IncludeAttachments = true;
                            settings.OperationType = postData.Method;
                            settings.Overwrite = postData.Overwrite;
                            settings.TriggerWorkflow = postData.TriggerEvent;

                            using (var myCopier = new ListItemCopier(item, destList, settings))
                            {
                                // The copy runs with unsafe updates enabled on both webs, the
                                // destination nested inside the source, because it writes to the
                                // destination and a move would also change the source.
                                sourceWeb.RunUnsafeUpdates(() =>
                                {
                                    destinationWeb.RunUnsafeUpdates(() =>
                                    {
                                        newItemID = myCopier.Copy();
                                    });
                                });
                            }
                        }
                    }
                }
            }

            return newItemID;
        }
    }
}
