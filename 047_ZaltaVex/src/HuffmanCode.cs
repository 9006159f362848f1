/// <summary>
/// Pairs a code with its bit length, both passed to WriteBitsReversed.
/// </summary>
internal struct HuffmanCode
{
	public int Code;

	public int Length;
}
