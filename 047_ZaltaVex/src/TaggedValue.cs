/// <summary>
/// Pairs an integer Id with an untyped object Value.
/// </summary>
internal struct TaggedValue
{
	public int Id;

	public object Value;
}
