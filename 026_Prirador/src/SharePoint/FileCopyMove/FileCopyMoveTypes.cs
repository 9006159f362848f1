namespace Prirador.SharePoint.FileCopyMove
{
    // Written from their callers (defined nowhere in the first commit).

    /// <summary>Which buttons the tree shows: Copy, Move or both.</summary>
    public enum CopyMoveModeEnum { Copy, Move, CopyMove }

    /// <summary>Destination lists offered: all libraries, a single one, or those matching a filter.</summary>
    public enum DestListModeEnum { All, Single, Filter }

    public enum OperationType { Copy, Move }

    /// <summary>How SPHelper.SelectItem finds the option: by value (also named "no", not by text) or by text.</summary>
    public enum ItemMatchMode { Value, Text, no = Value }

    public class OptionPair<K, V>
    {
        public OptionPair(K key, V value) { Key = key; Value = value; }
        public K Key { get; set; }
        public V Value { get; set; }
    }
}
