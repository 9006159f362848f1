/// <summary>
/// Append-only int list on an array that starts at 16 slots and doubles when full; ToArray copies
/// only the filled count.
/// </summary>
internal class IntList
{
    int[] items;
    int count;
    public int Count { get { return count; } }
    public int this[int index] { get { return items[index]; } }
    public IntList() { items = new int[16]; }
    public int Add(int value)
    {
        if (count == items.Length)
        {
            int[] grown = new int[count * 2];
            System.Array.Copy(items, 0, grown, 0, count);
            items = grown;
        }
        items[count] = value;
        // Returns the slot just written, so the first Add yields 0.
        return count++;
    }
    public int[] ToArray() { int[] result = new int[count]; System.Array.Copy(items, 0, result, 0, count); return result; }
}
