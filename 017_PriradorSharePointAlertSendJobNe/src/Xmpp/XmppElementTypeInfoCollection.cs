using System;
using System.Collections.Specialized;
using System.Runtime.Serialization;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// A strongly typed collection of XmppElementTypeInfo used to register
	/// XmppEelemnts
	/// </summary>
	public class XmppElementTypeInfoCollection : NameObjectCollectionBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public XmppElementTypeInfoCollection()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="val"></param>
		public XmppElementTypeInfoCollection(XmppElementTypeInfoCollection val)
		{
			// Copies every entry, key by key, including any repeated keys. The entries are shared
			// with the source, not cloned.
			Add(val);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="capacity"></param>
		public XmppElementTypeInfoCollection(int capacity) : base(capacity)
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="capacity"></param>
		/// <param name="val"></param>
		public XmppElementTypeInfoCollection(int capacity, XmppElementTypeInfoCollection val)
		{
			Add(val);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected XmppElementTypeInfoCollection(SerializationInfo info, StreamingContext context) : base(info, context) 
		{
		}

		/// <summary>
		/// Add function
		/// </summary>
		/// <param name="val"></param>
		public void Add(XmppElementTypeInfoCollection val)
		{
			// The count is read once, so adding a collection to itself copies only the entries
			// that existed at the start and does not loop forever.
			int count = val.Count;
			
			for(int i = 0; i < count; i++)
			{
				string name = val.GetKey(i);
				XmppElementTypeInfo v = val.GetValue(i);
				// Keeps the source key as it is rather than recomputing it from the value, so the
				// keys stay the same as in the source.
				this.Add(name, v);
			}
		}

		/// <summary>
		/// Add function
		/// </summary>
		/// <param name="name"></param>
		/// <param name="value"></param>
		public virtual void Add(string name, XmppElementTypeInfo value)
		{
			if(IsReadOnly)
				throw new NotSupportedException("Collection Read Only");
			// Appends even when the key is already present; an existing entry is never replaced.
			// Use Set or the indexer to overwrite.
			BaseAdd(name, value);
		}

		/// <summary>
		/// ClearAll function
		/// </summary>
		public void Clear()
		{
			if(IsReadOnly)
				throw new NotSupportedException("Collection Read Only");
			BaseClear();
		}
		
		/// <summary>
		/// Get function
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public virtual XmppElementTypeInfo Get(int index)
		{
			return (XmppElementTypeInfo)BaseGet(index);
		}

		/// <summary>
		/// Get function
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public virtual XmppElementTypeInfo Get(string name)
		{
			// With the default comparer the name match ignores case. When a name is repeated, the
			// first entry added wins.
			return (XmppElementTypeInfo)BaseGet(name);
		}

		/// <summary>
		/// GetKey function
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public virtual string GetKey(int index)
		{
			return BaseGetKey(index);
		}

		/// <summary>
		/// GetValue function
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public virtual XmppElementTypeInfo GetValue(int index)
		{
			return (XmppElementTypeInfo)BaseGet(index);
		}

		/// <summary>
		/// Remove function
		/// </summary>
		/// <param name="name"></param>
		public virtual void Remove(string name)
		{
			if(IsReadOnly)
				throw new NotSupportedException("Collection Read Only");
			// BaseRemove removes every entry with this name, not only the first one.
			BaseRemove(name);
		}

		/// <summary>
		/// Set function
		/// </summary>
		/// <param name="name"></param>
		/// <param name="value"></param>
		public virtual void Set(string name, XmppElementTypeInfo value)
		{
			if(IsReadOnly)
				throw new NotSupportedException("Collection Read Only");
			// Replaces the first entry with this name, or adds a new one if the name is absent.
			BaseSet(name, value);
		}

		/// <summary>
		/// Typed key accessor
		/// </summary>
		public virtual string[] AllKeys
		{
			get
			{
				return BaseGetAllKeys();
			}
		}

		/// <summary>
		/// Typed index accessor
		/// </summary>
		public XmppElementTypeInfo this[int index]
		{
			get
			{
				return (XmppElementTypeInfo)BaseGet(index);
			}
		}

		/// <summary>
		/// Typed name accessor
		/// </summary>
		public XmppElementTypeInfo this[string name]
		{
			get
			{
				// Returns null for an unknown name. CreateElement relies on this to signal an
				// unregistered tag.
				return (XmppElementTypeInfo)BaseGet(name);
			}
			set
			{
				if(IsReadOnly)
					throw new NotSupportedException("Collection Read Only");
				// Shares the read-only check with Set, so a read-only collection rejects both.
				BaseSet(name, value);
			}
		}

		/// <summary>
		/// ContainsKey function
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public bool ContainsKey(string name)
		{
			// Also returns false when a name is present but stores a null value.
			return BaseGet(name) != null;
		}
	}
}
