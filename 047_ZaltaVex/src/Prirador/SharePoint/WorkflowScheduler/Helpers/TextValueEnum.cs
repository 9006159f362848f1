/*
 * A choice between Text and Value, numbered 0 and 1 by default.
 */
namespace Prirador.SharePoint.WorkflowScheduler.Helpers
{
    public enum TextValueEnum
    {
        Text,
        Value,
    }
}
