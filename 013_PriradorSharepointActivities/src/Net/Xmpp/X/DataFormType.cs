/*
 * Data form kinds; None is 0, the enum's default value.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.X
{
	public enum DataFormType
	{
		None,
		Form,
		Submit,
		Cancel,
		Result
	}
}
