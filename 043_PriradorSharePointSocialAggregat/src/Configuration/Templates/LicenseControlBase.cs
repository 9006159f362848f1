/*
 * Base user control carrying an untyped License value for derived templates to read and set.
 */
using System.Web.UI;

namespace Prirador.SharePoint.SocialAggregator.Configuration.Templates
{
	public class LicenseControlBase : UserControl
	{
		private object license;

		protected internal object License
		{
			get
			{
				return license;
			}
			set
			{
				license = value;
			}
		}
	}
}
