/// <summary>
/// Holds a settable, overridable name and a public link to a parent TypeRef.
/// </summary>
internal class NamedItem
{
	public NamedItem(string name)
	{
		this.m_Name = name;
	}

	public virtual string Name
	{
		get
		{
			return this.m_Name;
		}
		set
		{
			this.m_Name = value;
		}
	}

	private string m_Name;

	public TypeRef Parent;
}
