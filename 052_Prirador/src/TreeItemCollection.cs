/// <summary>
/// A collection of <see cref="TreeItem"/> objects.
/// </summary>
internal sealed class TreeItemCollection : ZaltaVex.Licensing.v3.WithEventsCollection
{
	public TreeItemCollection()
	{
	}

	/// <summary>
	/// The getter uses "as", so an entry that is not a TreeItem comes back as null instead of
	/// throwing.
	/// </summary>
	public TreeItem this[int index]
	{
		get { return List[index] as TreeItem; }
		set { List[index] = value; }
	}

	public int Add(TreeItem item)
	{
		return List.Add(item);
	}

	public void AddRange(TreeItem[] items)
	{
		// A null array is ignored; otherwise items go through Add one at a time, in array order.
		if (items == null)
			return;

		foreach (TreeItem item in items)
			Add(item);
	}

	public void AddRange(TreeItemCollection items)
	{
		if (items == null)
			return;

		// The non-generic enumerator is used, and each element is cast to TreeItem by the foreach,
		// so any other element type throws InvalidCastException.
		foreach (TreeItem item in (System.Collections.IEnumerable)items)
			Add(item);
	}

	public void Insert(int index, TreeItem item)
	{
		List.Insert(index, item);
	}

	public void Remove(TreeItem item)
	{
		List.Remove(item);
	}

	public void CopyTo(TreeItem[] array, int index)
	{
		List.CopyTo(array, index);
	}

	public int IndexOf(TreeItem item)
	{
		return List.IndexOf(item);
	}

	public bool Contains(TreeItem item)
	{
		return List.Contains(item);
	}
}
