/*
 * Static pass-through returning FieldDefinitionManager.GetFieldSetUids as a DataTable, with
 * includeDefault forwarded unchanged.
 */
using System.Data;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.ADConfigFeature
{
	public static class CCHelper
	{
		public static DataTable GetFieldsetsList(bool includeDefault)
		{
			return FieldDefinitionManager.GetFieldSetUids(includeDefault);
		}
	}
}
