/*
 * Activity validator for list activities that adds no checks of its own.
 */
namespace Prirador.Sharepoint.Activities.Lists {
    using Prirador.Sharepoint.Activities.Permissions;
    using System.Workflow.ComponentModel.Compiler;
    using System.CodeDom;
	using Microsoft.SharePoint.WorkflowActions;
    
    internal class ListActivityValidator : ActivityValidator {
        
        /// <summary>
        /// The validator that checks for declarative validity.
        /// </summary>
        public override ValidationErrorCollection Validate(ValidationManager manager, object obj) {
            // Returns exactly what ActivityValidator reports, with no extra errors added.
            return base.Validate(manager, obj);
        }
    }
}
