/*
 * Something that raises Changed events and can be made read-only.
 */
namespace ZaltaVex.Licensing.v3
{
	internal interface IChange
	{
		event LicenseEventHandler Changed;

		void MakeReadOnly();
	}
}
