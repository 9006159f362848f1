namespace Prirador.SharePoint.Activities.v4.ServiceModel {
    /// <summary>
    /// Specify whether to add or remove the user/group
    /// </summary>
    public enum AddRemoveMethodType {
        
        /// <summary>
        /// Add is 0, so an unset value means Add.
        /// </summary>
        Add = 0,
        
        Remove = 1,
    }
}
