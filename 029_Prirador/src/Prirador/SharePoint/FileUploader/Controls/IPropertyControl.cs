using System.Windows;
using Prirador.SharePoint;

namespace Prirador.SharePoint.FileUploader.Controls
{
    /// <summary>
    /// Specifies the name, description, and value and whether a field is required or not in a control.
    /// </summary>
    public interface IPropertyControl
    {
        /// <summary>
        /// Sets and gets a field name.
        /// </summary>
        string FieldName { get; set; }

        /// <summary>
        /// Sets and gets a field description for hints used to describe what a user should enter into the field.
        /// </summary>
        string FieldDescription { get; set; }

        /// <summary>
        /// Sets and gets a value for a field.
        /// </summary>
        object FieldValue { get; set; }

        /// <summary>
        /// Sets and gets a value specifying if the field is required or not.
        /// </summary>
        bool Required { get; set; }

        /// <summary>
        /// Content types the field belongs to.
        /// </summary>
        string[] ContentTypes { get; set; }


        /// <summary>
        /// Shows or hides the control's validation warning, such as a missing required value.
        /// </summary>
        void ShowWarning();
        void HideWarning();
    }
}
