/*
 * Job states valued 0 to 6; Archived alone uses the high value 0x80000.
 */
namespace ZaltaVex.Licensing.v3;

internal enum JobState
{
	Idle = 0,
	Starting = 1,
	Running = 2,
	Paused = 3,
	Stopped = 4,
	Failed = 5,
	Completed = 6,
	Archived = 0x80000
}
