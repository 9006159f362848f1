using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using Microsoft.SharePoint;

namespace Prirador.KanbanTaskManager.Services
{
    /// <summary>
    /// Parses and checks the request's query string; a missing or malformed value throws when the
    /// object is built.
    /// </summary>
    public class RequestParameter
    {
        #region Private variables

        /// <summary>
        /// Current SharePoint web instance.
        /// </summary>
        private SPWeb web = SPContext.Current.Web;

        #endregion

        #region Public Property

        /// <summary>
        /// Query parameter name and value collection.
        /// </summary>
        internal NameValueCollection QueryParameter { get; set; }

        /// <summary>
        /// List instance.
        /// </summary>
        internal SPList ListInstance { get; set; }

        /// <summary>
        /// View instance.
        /// </summary>
        internal SPView ViewInstance { get; set; }

        /// <summary>
        /// If include folder.
        /// </summary>
        internal bool IncludeFolder { get; set; }

        /// <summary>
        /// Choice field id.
        /// </summary>
        internal Guid ChoicesFieldId { get; set; }

        /// <summary>
        /// Title field id.
        /// </summary>
        internal Guid TitleFieldId { get; set; }

        /// <summary>
        /// User field id.
        /// </summary>
        internal Guid UserFieldId { get; set; }

        /// <summary>
        /// Short description field id.
        /// </summary>
        internal Guid ShortDescFieldId { get; set; }
        /// <summary>
        /// Item id.
        /// </summary>
        internal int ItemId { get; set; }

        /// <summary>
        /// Update Value.
        /// </summary>
        internal string Value { get; set; }

        #endregion

        #region Method

        /// <summary>
        /// Initial the class.
        /// </summary>
        internal RequestParameter(NameValueCollection queryParameter, ServicesType servicesType)
        {
            //Save current query string parameter.
            this.QueryParameter = queryParameter;
            // Every service type needs listId; the list is taken from the current context's web
            // only.
            Guid listId = new Guid(queryParameter["listId"]);
            //Get list instance.
            this.ListInstance = web.Lists[listId];

            if (servicesType.Equals(ServicesType.Item) || servicesType.Equals(ServicesType.Items))
            {
                //Get view instance.
                Guid viewId = new Guid(queryParameter["viewId"]);
                // An unknown view id throws here, before any other parameter is read.
                this.ViewInstance = this.ListInstance.Views[viewId];

                //Only folder is "true" can this is equal to true.
                this.IncludeFolder = bool.Parse(queryParameter["includeFolder"]);
                //Get choices field id is that the field searve as items type.
                this.ChoicesFieldId = new Guid(queryParameter["choicesFieldId"]);
                //Get title field id is that the field searve as title.
                this.TitleFieldId = new Guid(queryParameter["titleFieldId"]);
                //Get user field id is that the field searve as link user.
                this.UserFieldId = new Guid(queryParameter["userFieldId"]);

                // The client sends the text "null" when no short description field is chosen; a
                // missing parameter would reach new Guid and throw.
                if (queryParameter["shortDescFieldId"] != "null")
                {
                    //Get field id is that the field searve as short description.
                    this.ShortDescFieldId = new Guid(queryParameter["shortDescFieldId"]);
                }
                else
                {
                    this.ShortDescFieldId = Guid.Empty;
                }

                // Only the single-item service needs itemId; the list service leaves ItemId at 0.
                if (servicesType.Equals(ServicesType.Item))
                {
                    //Get item id.
                    this.ItemId = int.Parse(queryParameter["itemId"]);
                }
            }
            else if (servicesType.Equals(ServicesType.Update))
            {
                // Updates need no view or display fields, only the target choice field, the new
                // value and the item.
                this.ChoicesFieldId = new Guid(queryParameter["choicesFieldId"]);
                this.Value = queryParameter["value"].ToString();
                this.ItemId = int.Parse(queryParameter["itemId"]);
            }


        }

        #endregion
    }
}
