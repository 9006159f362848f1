/*
 * Declares an empty generic internal class with no members.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
	internal class GanttContainer<T>
	{
	}
}
