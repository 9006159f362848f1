/// <summary>
/// Growable list of ints that starts with room for 16 and doubles its backing array when full, so
/// Add is amortized constant time. Add returns the index where the value was stored. The indexer
/// reads the backing array directly, and ToArray returns a copy trimmed to the first Count items.
/// </summary>
internal class IntList
{
    private int[] items;
    private int count;
    public int Count
    {
        get
        {
            return this.count;
        }
    }
    public int this[int index]
    {
        get
        {
            return this.items[index];
        }
    }
    public IntList()
    {
        this.items = new int[16];
    }
    public int Add(int value)
    {
        if (this.count == this.items.Length)
        {
            int[] grown = new int[this.count * 2];
            System.Array.Copy(this.items, 0, grown, 0, this.count);
            this.items = grown;
        }
        this.items[this.count] = value;
        return this.count++;
    }
    public int[] ToArray()
    {
        int[] result = new int[this.count];
        System.Array.Copy(this.items, 0, result, 0, this.count);
        return result;
    }
}
