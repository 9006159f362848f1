namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// Defines SMPP parameter types.
    /// </summary>
    public enum SmppParameterType
    {
        /// <summary>
        /// Values start at one, so a zero or default value matches no category.
        /// </summary>
        CommandHeader = 1,
        Mandatory = 2,
        Optional = 3,
    }
}
