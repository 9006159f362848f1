/*
 * Defines the options for when a workflow starts.
 */
namespace Prirador.SharePoint.Activities.v4.Helper {
    internal enum WFStartOptions {
        
        Create = 0,
        
        Change = 1,
        
        Manually = 2,
        
        All = 3,
        
        None = 4,
    }
}
