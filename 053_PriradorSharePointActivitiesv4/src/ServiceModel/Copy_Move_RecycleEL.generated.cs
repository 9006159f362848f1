namespace Prirador.SharePoint.Activities.v4.ServiceModel {
    /// <summary>
    /// Choose whether copying or moving files/folders
    /// </summary>
    public enum CopyMoveMethodType {
        
        /// <summary>
        /// Copy is 0, so an unset value of this type means Copy.
        /// </summary>
        Copy = 0,
        
        Move = 1,
    }
    
    internal enum CopyMovierSourceType {
        
        Files = 0,
        
        Folders = 1,
    }
}
