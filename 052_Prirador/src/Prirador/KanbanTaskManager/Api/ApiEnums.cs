/*
 * Defines int-backed API enums: Get, Post and Unsupported methods, and Default or ParentChild
 * views.
 */
namespace Prirador.KanbanTaskManager.Api
{
    public enum HttpMethod : int
    {
        Get = 0,
        Post = 1,
        Unsupported = 2,
    }

    public enum ViewType : int
    {
        Default = 0,
        ParentChild = 1,
    }
}
