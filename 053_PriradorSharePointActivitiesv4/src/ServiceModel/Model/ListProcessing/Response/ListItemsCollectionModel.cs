using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Microsoft.SharePoint;

using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Response
{
    /// <summary>
    /// List items collection model
    /// </summary>
    [DataContract]
    public class ListItemsCollectionModel
    {
        /// <summary>
        /// Returns the desired instance 
        /// </summary>
        public ListItemsCollectionModel()
        {
            // The list starts empty but non-null, so a serialized result always carries an items
            // array.
            this.ItemCount = 0;
            this.ItemCollection = new List<ListItemModel>();
        }

        /// <summary>
        /// ListItemsCollectionModel constructor
        /// </summary>
        /// <param name="items">Sp list items collection</param>
        public ListItemsCollectionModel(SPListItemCollection items)
        {
            this.ItemCount = 0;
            this.ItemCollection = new List<ListItemModel>();
            AddItems(items);
        }
        /// <summary>
        /// Item count
        /// </summary>
        [DataMember(Name = "item_count")]
        public int ItemCount { get; set; }

        /// <summary>
        /// List items collection
        /// </summary>
        [DataMember(Name ="items")]
        public List<ListItemModel> ItemCollection{ get; set; }

        /// <summary>
        /// Add items from sp items collection
        /// </summary>
        /// <param name="items">Target items</param>
        internal void AddItems(SPListItemCollection items)
        {
            Validation.NotNull(items, "items");
            // ItemCount accumulates across calls. For example, 3 items and then 2 items give 5. It
            // matches ItemCollection.Count only while items are added through this method.
            this.ItemCount += items.Count;
            foreach(SPListItem item in items)
            {
                ItemCollection.Add(new ListItemModel(item));
            }
        }
    }
}
