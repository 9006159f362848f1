/*
 * Custom field kinds; value 3 is skipped and Custom is 16.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum CustomFieldType
	{
		Text = 0,
		MultiLine = 1,
		Checkbox = 2,
		Header = 4,
		Password = 5,
		Custom = 0x10
	}
}
