/*
 * Keeps resource assignments in an observable list and reports whether any assignment's Resource
 * equals a given one by checking the items in order with ==.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data {
	using System.Collections.ObjectModel;

	public class ResourceAssignmentCollection : ObservableCollection<ResourceAssignment>
	{
		public bool ContainsResource(Resource resource)
		{
			foreach (ResourceAssignment assignment in base.Items)
			{
				if (assignment.Resource == resource)
				{
					return true;
				}
			}
			return false;
		}
	}
}
