namespace Prirador.SharePoint.FileUploader.Services.UserGroup
{
    public partial class UserGroupSoapClient : System.ServiceModel.ClientBase<UserGroupSoap>, UserGroupSoap {
        
        /// <summary>
        /// Each event here is a custom accessor pair that forwards subscribe and unsubscribe to a
        /// private delegate field, so the field, not the event, holds the handler list; whatever
        /// raises the notice must invoke that field.
        /// </summary>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserCollectionToRoleCompleted {
            // Adding the same handler twice makes it run twice per completion; removing an
            // unsubscribed handler leaves the list unchanged, following delegate combine and
            // remove rules.
            add { this.akg += value; }
            // Handlers stay attached after a call completes, so a subscriber reused across calls
            // is notified for every later completion until it is removed here.
            remove { this.akg -= value; }
        }

        /// <summary>
        /// Every event below must point at its own field; pairing two events with one field would
        /// deliver one operation's completion to the other's subscribers.
        /// </summary>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> UpdateUserInfoCompleted {
            add { this.akh += value; }
            remove { this.akh -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserFromSiteCompleted {
            add { this.aki += value; }
            remove { this.aki -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserCollectionFromSiteCompleted {
            add { this.akj += value; }
            remove { this.akj -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserFromWebCompleted {
            add { this.akk += value; }
            remove { this.akk -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserFromGroupCompleted {
            add { this.akl += value; }
            remove { this.akl -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserCollectionFromGroupCompleted {
            add { this.akm += value; }
            remove { this.akm -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserFromRoleCompleted {
            add { this.akn += value; }
            remove { this.akn -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserCollectionFromRoleCompleted {
            add { this.ako += value; }
            remove { this.ako -= value; }
        }

        /// <summary>
        /// Group and role fetches use their own completion argument types carrying the returned
        /// data, while add, update and remove calls report only AsyncCompletedEventArgs, so callers
        /// read success or Error and nothing else.
        /// </summary>
        public event System.EventHandler<GetGroupCollectionFromSiteCompletedEventArgs> GetGroupCollectionFromSiteCompleted {
            add { this.akp += value; }
            remove { this.akp -= value; }
        }

        public event System.EventHandler<GetGroupCollectionFromWebCompletedEventArgs> GetGroupCollectionFromWebCompleted {
            add { this.akq += value; }
            remove { this.akq -= value; }
        }

        public event System.EventHandler<GetGroupCollectionFromRoleCompletedEventArgs> GetGroupCollectionFromRoleCompleted {
            add { this.akr += value; }
            remove { this.akr -= value; }
        }

        public event System.EventHandler<GetGroupCollectionFromUserCompletedEventArgs> GetGroupCollectionFromUserCompleted {
            add { this.aks += value; }
            remove { this.aks -= value; }
        }

        public event System.EventHandler<GetGroupCollectionCompletedEventArgs> GetGroupCollectionCompleted {
            add { this.akt += value; }
            remove { this.akt -= value; }
        }

        public event System.EventHandler<GetGroupInfoCompletedEventArgs> GetGroupInfoCompleted {
            add { this.aku += value; }
            remove { this.aku -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddGroupCompleted {
            add { this.akv += value; }
            remove { this.akv -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddGroupToRoleCompleted {
            add { this.akw += value; }
            remove { this.akw -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> UpdateGroupInfoCompleted {
            add { this.akx += value; }
            remove { this.akx -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveGroupCompleted {
            add { this.aky += value; }
            remove { this.aky -= value; }
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveGroupFromRoleCompleted {
            add { this.akz += value; }
            remove { this.akz -= value; }
        }

        /// <summary>
        /// This is the only role-list notice; role assignment and removal for users and groups
        /// report through the plain completion events above.
        /// </summary>
        public event System.EventHandler<GetRoleCollectionFromWebCompletedEventArgs> GetRoleCollectionFromWebCompleted {
            add { this.ala += value; }
            remove { this.ala -= value; }
        }
    }
}
