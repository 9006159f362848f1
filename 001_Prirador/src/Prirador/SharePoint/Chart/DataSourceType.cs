/*
 * Lists four chart data source kinds; SharePointList is the default zero value.
 */
namespace Prirador.SharePoint.Chart
{
	public enum DataSourceType
	{
		SharePointList,
		SQLList,
		Xml,
		External
	}
}
