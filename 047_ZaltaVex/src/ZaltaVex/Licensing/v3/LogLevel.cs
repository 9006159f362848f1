/*
 * Log levels numbered 0 to 2: None, Info, Warning.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum LogLevel
	{
		None,
		Info,
		Warning
	}
}
