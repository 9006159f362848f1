/*
 * Models a named type node whose virtual Kind code classifies it: the base returns 0, a leaf,
 * while subclasses can override it to report 1 for a group or 3 for an alias. Children hold
 * sub-nodes as an array, and FullPath joins the name with the target location's Path.
 */
using System.Collections;

internal class TypeRef : NamedItem
{
	public virtual int Kind
	{
		get
		{
			return 0;
		}
	}

	public bool IsLeaf
	{
		get
		{
			return this.Kind == 0;
		}
	}

	public bool IsAlias
	{
		get
		{
			return this.Kind == 3;
		}
	}

	public bool IsGroup
	{
		get
		{
			return this.Kind == 1;
		}
	}

	public TypeRef[] Children
	{
		get
		{
			return this.m_Children;
		}
		set
		{
			this.m_Children = value;
		}
	}

	public bool HasChildren
	{
		get
		{
			return this.m_Children != null && this.m_Children.Length > 0;
		}
	}

	public virtual Location Target
	{
		get
		{
			return this.m_Target;
		}
		set
		{
			this.m_Target = value;
		}
	}

	public virtual string FullPath
	{
		get
		{
			// Built once on first read, so Target must already be set; later changes to Name or
			// Target do not update it.
			if (this.m_FullPath == null)
			{
				this.m_FullPath = base.Name + ", " + this.Target.Path;
			}
			return this.m_FullPath;
		}
	}

	public TypeRef(string name) : base(name)
	{
		this.m_Items = new ArrayList();
	}

	private Location m_Target;

	private string m_FullPath;

	private TypeRef[] m_Children;

	private ArrayList m_Items;
}
