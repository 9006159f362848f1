namespace Prirador.SharePoint.Activities.v4.ServiceModel {
    using System;
    
    
    /// <summary>
    /// All is 0, so an unset mode replaces every match rather than only one.
    /// </summary>
    internal enum ReplaceMode {
        
        All = 0,
        
        First = 1,
        
        Last = 2,
    }
    
    /// <summary>
    /// Specify the replace value type
    /// </summary>
    internal enum ValueType {
        
        /// <summary>
        /// PlainText is 0, so an unset value treats the replacement as text, not markup.
        /// </summary>
        PlainText = 0,
        
        Html = 1,
    }
}
