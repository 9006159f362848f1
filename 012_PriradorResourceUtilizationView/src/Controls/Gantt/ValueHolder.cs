/*
 * Declares an empty generic internal class with only a parameterless constructor.
 */
namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
	internal class ValueHolder<T>
	{
		public ValueHolder()
		{
		}
	}
}
