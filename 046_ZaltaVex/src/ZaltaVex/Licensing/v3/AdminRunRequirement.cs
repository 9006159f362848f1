/*
 * Three levels of admin-run requirement: none, applications and services, or all.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum AdminRunRequirement
	{
		No = 0,
		ApplicationsAndServices = 1,
		All = 2
	}
}
