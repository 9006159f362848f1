/*
 * Holds the lowercase alias strings user, swimlane and column as compile-time constants.
 */
namespace Prirador.KanbanTaskManager.Helpers
{
    public static class ConfigFieldsAlias
    {
        public const string User = "user";
        public const string Swimlane = "swimlane";
        public const string Column = "column";
    }
}
