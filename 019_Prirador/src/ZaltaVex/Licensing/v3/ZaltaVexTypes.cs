/*
 * Declares the enums and delegate signatures of a licensing layer: how admin rights are required,
 * which code algorithm is used, the kinds of custom field, and handlers for change, collection and
 * asynchronous validation callbacks.
 */
namespace ZaltaVex.Licensing.v3
{
    internal enum AdminRunRequirement
    {
        No = 0,
        ApplicationsAndServices = 1,
        All = 2,
    }

    internal delegate ValidationResult AsyncValidationMethod(SecureLicenseContext context, bool reportError, object[] args);

    internal delegate void ChangeEventHandler(object sender, ChangeEventArgs e);

    internal enum CodeAlgorithm
    {
        NotSet = 0,
        Custom1 = 1,
        Custom2 = 2,
        Custom3 = 3,
        Custom4 = 4,
        SerialNumber = 5,
        ActivationCode = 6,
        Simple = 7,
        Basic = 8,
        Advanced = 9,
    }

    internal delegate void CollectionEventHandler(object sender, CollectionEventArgs e);

    /// <summary>
    /// The values are explicit and not contiguous, so stored numbers map only to these members.
    /// </summary>
    internal enum CustomFieldType
    {
        Text = 0,
        MultiLine = 1,
        Checkbox = 2,
        Header = 4,
        Password = 5,
        Custom = 16,
    }
}
