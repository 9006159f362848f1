/*
 * Three connection levels, from Low (0) to High (2).
 */
namespace ZaltaVex.Licensing.v3;

internal enum ConnectionState
{
	Low,
	Medium,
	High
}
