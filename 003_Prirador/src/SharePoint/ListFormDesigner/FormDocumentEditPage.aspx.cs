/*
 * Layouts page with an empty Page_Load, so all its behaviour comes from LayoutsPageBase.
 */
using System;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.ListFormDesigner
{
	[CLSCompliant(false)]
	public class FormDocumentEditPage : LayoutsPageBase
	{
		protected void Page_Load(object sender, EventArgs e)
		{
		}
	}
}
