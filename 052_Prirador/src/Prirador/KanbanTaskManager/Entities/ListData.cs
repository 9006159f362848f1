using System;
using Microsoft.SharePoint;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Helpers;
using System.Collections.Generic;
using System.Xml.Serialization;
using Prirador.KanbanTaskManager.Configuration.v3;
using System.ServiceModel;
using Microsoft.SharePoint.JsonUtilities;
using System.Linq;

namespace Prirador.KanbanTaskManager.Entities
{
    /// <summary>
    /// Data info for SPList
    /// </summary>
    [DataContract]
    [KnownType(typeof(FieldData))]
    [ServiceKnownType(typeof(FieldData))]
    [Serializable]
    public class ListData
    {
        /// <summary>
        /// Init
        /// </summary>
        public ListData(){ }

        /// <summary>
        /// Init
        /// </summary>
        /// <param name="list"></param>
        public ListData(SPList list)
        {
            // Reads SPContext.Current below, so this constructor needs a request context.
            Guard.ThrowIfNull(list, "List");

            Name = list.Title;
            Id = list.ID.ToString();
            DisplayURL = list.DefaultDisplayFormUrl;
            EditURL = list.DefaultEditFormUrl;
            NewURL = list.DefaultNewFormUrl;
            DefaultViewUrl = list.DefaultViewUrl;
            // Uses DefaultView directly, so a list with no default view cannot be read here.
            DefaultViewName = list.DefaultView.Title;
            DefaultViewId = list.DefaultView.ID.ToString();
            Description = list.Description;
            // Fields and Image are not filled by this constructor; they stay null until set
            // elsewhere.
            contentTypesIDs = SPServices.GetListContentTypeIds(list);
            IsTaskList = SharePointListExtensions.IsTaskList(list);
            IsLibrary = SharePointListExtensions.IsDocumentLibrary(list);
            Versioned = list.EnableVersioning;
            ItemCount = list.ItemCount;
            BaseTemplate = list.BaseTemplate;

            // Adding needs both EditListItems and AddListItems; having just one of them gives
            // false.
            AllowAdd = list.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.EditListItems) && list.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.AddListItems);
            AllowView = list.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems);
            AllowManage = list.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ManageLists);
        }

        /// <summary>
        /// Template ids taken as task lists by the id-based constructor; it does not use IsTaskList
        /// from the extensions helper.
        /// </summary>
        int[] taskTemplates = new int[] { 107, 150, 171, 1200 };


        /// <summary>
        /// Init
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="template"></param>
        public ListData(Guid id, string name, int template)
        {
            Guard.ThrowIfNullOrEmpty(name, "Name");

            this.Name = name;
            this.Id = id.ToString();
            // Only Name, Id and IsTaskList are set, so the permission flags stay false.
            IsTaskList = taskTemplates.Contains(template);
        }

        /// <summary>
        /// List name
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }
        /// <summary>
        /// List id
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }
        /// <summary>
        /// Description
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }
        /// <summary>
        /// display url
        /// </summary>
        [DataMember(Name = "displayURL")]
        public string DisplayURL { get; set; }
        /// <summary>
        /// edit url
        /// </summary>
        [DataMember(Name = "editURL")]
        public string EditURL { get; set; }
        /// <summary>
        /// new url
        /// </summary>
        [DataMember(Name = "newURL")]
        public string NewURL { get; set; }
        /// <summary>
        /// default view url
        /// </summary>
        [DataMember(Name = "defaultViewUrl")]
        public string DefaultViewUrl { get; set; }
        /// <summary>
        /// default view name
        /// </summary>
        [DataMember(Name = "defaultViewName")]
        public string DefaultViewName { get; set; }
        /// <summary>
        /// default view id
        /// </summary>
        [DataMember(Name = "defaultViewId")]
        public string DefaultViewId { get; set; }
        /// <summary>
        /// is a task list (template task, project tasks etc)
        /// </summary>
        [DataMember(Name = "isTaskList")]
        public bool IsTaskList { get; set; }
        /// <summary>
        /// is document library
        /// </summary>
        [DataMember(Name = "isLibrary")]
        public bool IsLibrary { get; set; }
        /// <summary>
        /// Whether the versions are enabled
        /// </summary>
        [DataMember(Name = "versioned")]
        public bool Versioned { get; set; }
        /// <summary>
        /// List content types ids information
        /// </summary>
        [DataMember(Name = "contentTypesIDs")]
        public List<string> contentTypesIDs { get; set; }
        /// <summary>
        /// List image
        /// </summary>
        [DataMember(Name = "image")]
        public string Image { get; set; }
        /// <summary>
        /// Flag showing whether the list can be managed by current user
        /// </summary>
        [DataMember(Name = "allowManage")]
        public bool AllowManage { get; set; }
        /// <summary>
        /// Флаг, отображающий, может ли текущий пользователь добавлять элементы в список
        /// </summary>
        [DataMember(Name = "allowAdd")]
        public bool AllowAdd { get; set; }
        /// <summary>
        /// Flag, showing whether current user can view this list
        /// </summary>
        [DataMember(Name = "allowView")]
        public bool AllowView { get; set; }
        /// <summary>
        /// Flag, showing whether user can view list versions
        /// </summary>
        public bool CanViewVersions { get; private set; }
        /// <summary>
        /// List item count
        /// </summary>
        [JsonIgnore]
        public int ItemCount { get; set; }
        /// <summary>
        /// List fields
        /// </summary>
        [DataMember(Name = "fields")]
        public List<FieldData> Fields { get; set; }
        /// <summary>
        /// Base template id
        /// </summary>
        [DataMember(Name = "baseTemplate")]
        public SPListTemplateType BaseTemplate { get; set; }

    }
}
