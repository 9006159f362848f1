/*
 * Three priority ranks, from Primary (0) to Tertiary (2).
 */
namespace ZaltaVex.Licensing.v3;

internal enum Priority
{
	Primary,
	Secondary,
	Tertiary
}
