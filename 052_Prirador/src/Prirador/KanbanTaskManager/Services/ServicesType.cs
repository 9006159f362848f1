/*
 * Selects which query-string values RequestParameter parses for a request.
 */
namespace Prirador.KanbanTaskManager.Services
{
    public enum ServicesType
    {
        Items,
        Item,
        /// <summary>
        /// RequestParameter reads only listId for Views.
        /// </summary>
        Views,
        Update
    };
}
