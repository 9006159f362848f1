namespace Prirador.SharePoint.GanttView.Controls
{
    /// <summary>
    /// Represents a basic property control.
    /// </summary>
    public interface IPropertyControl
    {
        /// <summary>
        /// Gets or sets the name of the field.
        /// </summary>
        /// <value>The name of the field.</value>
        string FieldName { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        object FieldValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="IPropertyControl"/> is required.
        /// </summary>
        /// <value><c>true</c> if required; otherwise, <c>false</c>.</value>
        bool Required { get; set; }

        /// <summary>
        /// Gets or sets content types allowed for this field or null if all allowed.
        /// </summary>
        /// <value>The content types.</value>
        string[] ContentTypes { get; set; }

        /// <summary>
        /// Shows the warning.
        /// </summary>
        void ShowWarning();

        /// <summary>
        /// Hides the warning.
        /// </summary>
        void HideWarning();
    }
}
