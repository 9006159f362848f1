/// <summary>
/// Computes the 32-bit FNV-1a hash of a string's UTF-16 code units; a null string gives 0.
/// </summary>
internal sealed class FnvHash
{
	internal static uint ComputeHash(string text)
	{
		uint num = 0u;
		if (text != null)
		{
			num = 2166136261u;
			for (int i = 0; i < text.Length; i++)
			{
				num = (text[i] ^ num) * 16777619u;
			}
		}
		return num;
	}
}
