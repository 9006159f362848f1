/*
 * Exposes one completion event for each user, group and role operation of a WCF client. Each event
 * is backed by a private delegate field that its add and remove accessors update. Subscribing
 * combines the handler into that field and unsubscribing takes it back out, so any code that
 * raises the event works from the field's current contents. Operations that return nothing use
 * plain AsyncCompletedEventArgs, while lookups such as the group, group info and role queries use
 * their own argument types. Handlers may be attached or detached at any time; the accessors impose
 * no call order.
 */
namespace Prirador.SharePoint.FileUploader.Services.UserGroup
{
    public partial class UserGroupSoapClient : System.ServiceModel.ClientBase<UserGroupSoap>, UserGroupSoap {
        
        /// <summary>
        /// The accessors keep nothing of their own: addUserCollectionToRoleCompletedHandlers is
        /// where this event's subscribers are held.
        /// </summary>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserCollectionToRoleCompleted {
            // The += goes through Delegate.Combine. Adding null leaves the field unchanged, and
            // adding the same handler twice stores it twice, so it would run twice for each
            // notification.
            add { this.addUserCollectionToRoleCompletedHandlers += value; }
            // The -= removes only the last matching occurrence, so after subscribing h twice and
            // removing it once, one copy of h remains. Removing a handler that was never added
            // leaves the field as it was, and removing the last handler sets the field to null.
            remove { this.addUserCollectionToRoleCompletedHandlers -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> UpdateUserInfoCompleted {
            add { this.updateUserInfoCompletedHandlers += value; }
            remove { this.updateUserInfoCompletedHandlers -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserFromSiteCompleted {
            add { this.removeUserFromSiteCompletedHandlers += value; }
            remove { this.removeUserFromSiteCompletedHandlers -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserCollectionFromSiteCompleted {
            add { this.removeUserCollectionFromSiteCompletedHandlers += value; }
            remove { this.removeUserCollectionFromSiteCompletedHandlers -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserFromWebCompleted {
            add { this.removeUserFromWebCompletedHandlers += value; }
            remove { this.removeUserFromWebCompletedHandlers -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserFromGroupCompleted {
            add { this.removeUserFromGroupCompletedHandlers += value; }
            remove { this.removeUserFromGroupCompletedHandlers -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserCollectionFromGroupCompleted {
            add { this.removeUserCollectionFromGroupCompletedHandlers += value; }
            remove { this.removeUserCollectionFromGroupCompletedHandlers -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserFromRoleCompleted {
            add { this.removeUserFromRoleCompletedHandlers += value; }
            remove { this.removeUserFromRoleCompletedHandlers -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserCollectionFromRoleCompleted {
            add { this.removeUserCollectionFromRoleCompletedHandlers += value; }
            remove { this.removeUserCollectionFromRoleCompletedHandlers -= value; }
        }

        /// <summary>
        /// This event uses GetGroupCollectionFromSiteCompletedEventArgs rather than
        /// AsyncCompletedEventArgs, so subscribers need a handler with that argument type.
        /// </summary>
        public event System.EventHandler<GetGroupCollectionFromSiteCompletedEventArgs> GetGroupCollectionFromSiteCompleted {
            add { this.getGroupCollectionFromSiteCompletedHandlers += value; }
            remove { this.getGroupCollectionFromSiteCompletedHandlers -= value; }
        }

        public event System.EventHandler<GetGroupCollectionFromWebCompletedEventArgs> GetGroupCollectionFromWebCompleted {
            add { this.getGroupCollectionFromWebCompletedHandlers += value; }
            remove { this.getGroupCollectionFromWebCompletedHandlers -= value; }
        }

        public event System.EventHandler<GetGroupCollectionFromRoleCompletedEventArgs> GetGroupCollectionFromRoleCompleted {
            add { this.getGroupCollectionFromRoleCompletedHandlers += value; }
            remove { this.getGroupCollectionFromRoleCompletedHandlers -= value; }
        }

        public event System.EventHandler<GetGroupCollectionFromUserCompletedEventArgs> GetGroupCollectionFromUserCompleted {
            add { this.getGroupCollectionFromUserCompletedHandlers += value; }
            remove { this.getGroupCollectionFromUserCompletedHandlers -= value; }
        }

        public event System.EventHandler<GetGroupCollectionCompletedEventArgs> GetGroupCollectionCompleted {
            add { this.getGroupCollectionCompletedHandlers += value; }
            remove { this.getGroupCollectionCompletedHandlers -= value; }
        }

        /// <summary>
        /// Every event has its own field, so a handler attached here never receives completions of
        /// another operation, even one with a similar name.
        /// </summary>
        public event System.EventHandler<GetGroupInfoCompletedEventArgs> GetGroupInfoCompleted {
            add { this.getGroupInfoCompletedHandlers += value; }
            remove { this.getGroupInfoCompletedHandlers -= value; }
        }

        /// <summary>
        /// AddGroupCompleted uses plain AsyncCompletedEventArgs, so handlers learn the outcome only
        /// from its Error and Cancelled properties and can match the call through UserState.
        /// </summary>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddGroupCompleted {
            add { this.addGroupCompletedHandlers += value; }
            remove { this.addGroupCompletedHandlers -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddGroupToRoleCompleted {
            add { this.addGroupToRoleCompletedHandlers += value; }
            remove { this.addGroupToRoleCompletedHandlers -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> UpdateGroupInfoCompleted {
            add { this.updateGroupInfoCompletedHandlers += value; }
            remove { this.updateGroupInfoCompletedHandlers -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveGroupCompleted {
            add { this.removeGroupCompletedHandlers += value; }
            remove { this.removeGroupCompletedHandlers -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveGroupFromRoleCompleted {
            add { this.removeGroupFromRoleCompletedHandlers += value; }
            remove { this.removeGroupFromRoleCompletedHandlers -= value; }
        }

        /// <summary>
        /// A new completion event would follow the same pattern: an accessor pair here plus its own
        /// delegate field, updated with += and -= as above.
        /// </summary>
        public event System.EventHandler<GetRoleCollectionFromWebCompletedEventArgs> GetRoleCollectionFromWebCompleted {
            add { this.getRoleCollectionFromWebCompletedHandlers += value; }
            remove { this.getRoleCollectionFromWebCompletedHandlers -= value; }
        }
    }
}
