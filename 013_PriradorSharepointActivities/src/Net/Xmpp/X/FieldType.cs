/*
 * Form field kinds; Unknown is 0, the enum's default value.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.X
{
	public enum FieldType
	{
		Unknown,
		Boolean,
		Fixed,
		Hidden,
		JidMulti,
		JidSingle,
		ListMulti,
		ListSingle,
		TextMulti,
		TextPrivate,
		TextSingle
	}
}
