/*
 * Four ways of picking items, numbered from AllItems at 0 to CAMLQueryItems at 3.
 */
namespace Prirador.SharePoint.WorkflowScheduler.Schedules.Enums
{
    enum WorkflowItemsType
    {
        AllItems,
        ItemsFromListView,
        SingleListItem,
        CAMLQueryItems,
    }
}
