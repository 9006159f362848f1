/*
 * Keeps license name/value strings in a StringDictionary that raises add, remove and change
 * notifications, can be locked against edits, and round-trips to XML. Each public edit checks the
 * read-only flag, updates the base store, and then fires a chain of events: Added or Removed leads
 * to Changed, which leads to the IChange.Changed notification. XML output sorts the keys and
 * stores each value as CDATA. Reading accepts either CDATA text or a value attribute and adds
 * entries through Add, so events fire. Binary serialization carries only that XML string, and Push
 * and Pop save and restore snapshots of the entries without checks or events.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Resources;
using System.Security.Permissions;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Security.Principal;

namespace ZaltaVex.Licensing.v3
{
	#region LicenseValuesDictionary

	[Serializable()]
	public sealed class LicenseValuesDictionary : StringDictionary, System.Runtime.Serialization.ISerializable, IDictionary, ICollection, IEnumerable, IChange
	{
		/// <summary>
		/// Set only through IChange.MakeReadOnly, and no member here clears it, so after that every
		/// guarded edit throws.
		/// </summary>
		private bool _readonly;
		/// <summary>
		/// Holds snapshots of the entries as DictionaryEntry arrays; it is created by the first
		/// Push.
		/// </summary>
		private Stack _stack;

		[NonSerialized()] private CollectionEventHandler _added;
		public event CollectionEventHandler Added
		{
			add { lock (this) _added += value; }
			remove { lock (this) _added -= value; }
		}
		/// <summary>
		/// A null Element returns early, so no chained event fires; otherwise Added listeners run
		/// first, then the Changed chain.
		/// </summary>
		void OnAdded(CollectionEventArgs e)
		{
			if (e.Element == null) return;
			if (_added != null) _added(this, e);
			OnChanged(e);
		}

		[NonSerialized()] private CollectionEventHandler _removed;
		public event CollectionEventHandler Removed
		{
			add { lock (this) _removed += value; }
			remove { lock (this) _removed -= value; }
		}
		void OnRemoved(CollectionEventArgs e)
		{
			if (e.Element == null) return;
			if (_removed != null) _removed(this, e);
			OnChanged(e);
		}

		[NonSerialized()] private CollectionEventHandler _changed;
		public event CollectionEventHandler Changed
		{
			add { lock (this) _changed += value; }
			remove { lock (this) _changed -= value; }
		}
		void OnChanged(CollectionEventArgs e)
		{
			if (e.Element == null) return;
			if (_changed != null) _changed(this, e);
			OnIChanged(e);
		}

		[NonSerialized()]
		private ChangeEventHandler _ichanged;
		/// <summary>
		/// This explicit IChange event receives a ChangeEventArgs built by OnIChanged from the
		/// entry and action, with a null first argument.
		/// </summary>
		event ChangeEventHandler IChange.Changed
		{
			add { lock (this) _ichanged += value; }
			remove { lock (this) _ichanged -= value; }
		}
		void OnIChanged(CollectionEventArgs e)
		{
			if (e.Element == null) return;
			if (_ichanged != null) _ichanged(this, new ChangeEventArgs(null, this, e.Element, e.Action));
		}

		public LicenseValuesDictionary()
		{
		}

		public override string this[string key]
		{
			get { return base[key]; }
			// Setting a new key reports Add through OnAdded, while overwriting an existing key
			// reports Refresh through OnChanged only, so Added listeners see only new keys.
			// ContainsKey is read before the write because afterwards the key would always exist.
			set
			{
				AssertNotReadOnly();
				bool exists = ContainsKey(key);
				base[key] = value;
				CollectionEventArgs e = new CollectionEventArgs(CollectionChangeAction.Add, new DictionaryEntry(key, value));
				if (!exists) OnAdded(e);
				else
				{
					e.Action = CollectionChangeAction.Refresh;
					OnChanged(e);
				}
			}
		}

		private void AssertNotReadOnly()
		{
			if (_readonly) throw new SecureLicenseException("E_LicenseReadOnly");
		}

		public override void Add(string key, string value)
		{
			AssertNotReadOnly();
			base.Add(key, value);
			// Changed and IChange.Changed listeners are reached for an Add only when an Added
			// handler is attached, since OnAdded is called only in that case.
			if (_added != null) OnAdded(new CollectionEventArgs(CollectionChangeAction.Add, new DictionaryEntry(key, value)));
		}

		public override void Clear()
		{
			AssertNotReadOnly();
			if (Count == 0) return;
			// Entries are copied before base.Clear so each Removed event can still carry its old
			// key and value; with three entries, three Remove events fire after the store is
			// already empty.
			ArrayList removeList = new ArrayList();
			foreach (DictionaryEntry de in this) removeList.Add(de);
			base.Clear();
			if (_removed != null || _changed != null)
			{
				for (int i = 0; i < removeList.Count; i++)
				{
					CollectionEventArgs e = new CollectionEventArgs(CollectionChangeAction.Remove, removeList[i]);
					OnRemoved(e);
				}
			}
		}

		/// <summary>
		/// Empties the store without the read-only check or any events.
		/// </summary>
		internal void ClearForReload()
		{
			base.Clear();
		}

		public override void Remove(string key)
		{
			AssertNotReadOnly();
			// The value is read before removal so the event can carry it; a missing key reads as
			// null.
			string value = this[key];
			base.Remove(key);
			if (_removed != null || _changed != null) OnRemoved(new CollectionEventArgs(CollectionChangeAction.Remove, new DictionaryEntry(key, value)));
		}

		/// <summary>
		/// Matches keys case-insensitively, so the prefix "opt" removes "Option1" and "opt" but not
		/// "op". Keys are gathered first and removed in a second loop, because removing while
		/// enumerating Keys would break the enumeration.
		/// </summary>
		public void RemoveWithPrefix(string prefix)
		{
			Check.NotNull(prefix, "prefix");
			ArrayList deleteKeys = new ArrayList();
			foreach (string key in Keys)
			{
				if (key.Length >= prefix.Length)
					if (String.Compare(prefix, 0, key, 0, prefix.Length, true) == 0) deleteKeys.Add(key);
			}
			foreach (string key in deleteKeys)
			{
				Remove(key);
			}
		}

		void IChange.MakeReadOnly()
		{
			_readonly = true;
		}
		
		public void WriteToXml(XmlWriter writer, string collectionName)
		{
			Check.NotNull(writer, "writer");
			// An empty dictionary writes nothing, not even the collection element.
			if (Count == 0) return;

			Check.NotNull(writer, "writer");

			// We write the data in order, to make the output more consistent.

			if (collectionName == null) collectionName = "Values"; // default
			writer.WriteStartElement(collectionName);
			string[] keys = new String[Keys.Count];
			Keys.CopyTo(keys, 0);
			Array.Sort(keys);
			// Each entry becomes a Value element with a name attribute and its value as CDATA;
			// keys b and a are written as a, then b.
			foreach (string key in keys)
			{
				writer.WriteStartElement("Value");
				writer.WriteAttributeString("name", key);
				writer.WriteCData(this[key]);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		public void ReadFromXml(XmlReader reader)
		{
			Check.NotNull(reader, "reader");
			// Clear applies the read-only check and fires Removed events before loading; entries
			// then arrive through Add, so a read-only dictionary or a duplicate key throws.
			if (Count > 0) Clear();
			reader.MoveToContent();

			// The root element's name marks the end of the collection; reading stops just past its
			// end tag.
			string startNodeName = reader.Name;
			reader.Read();
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					string keyname = reader.GetAttribute("name");
					string value = reader.GetAttribute("value"); // we don't need the value attribute on write, but some readers may look for it in case we start writing it in the future.
					// value should be written as cdata, but we will processs it if it's an attribute just in case
					if (keyname != null && keyname.Length > 0)
					{
						if (value == null) // no attribute
						{
							// Without a value attribute the text content is used: step into the
							// element, let ReadString collect the text or CDATA, then step past
							// the element.
							reader.Read();
							value = reader.ReadString();
							reader.Read();
							if (value == null || value.Length == 0) continue;
						}
						Add(keyname, value);
					}
					// Skip moves past the rest of the current element, including elements without
					// a usable name.
					reader.Skip();
				}
				else
				{
					if (reader.Name == startNodeName)
					{
						reader.Read();
						return;
					}
					else
						reader.Read();
				}
			}
		}

		public string ToXmlString()
		{
			using (MemoryStream stream = new MemoryStream(512))
			{
				// UTF8Encoding(false) writes no byte-order mark, so the decoded string starts with
				// the XML declaration.
				XmlTextWriter writer = new XmlTextWriter(stream, new UTF8Encoding(false));
				writer.WriteStartDocument();
				writer.Indentation = 1;
				writer.IndentChar = '\t';
				writer.Formatting = Formatting.Indented;
				WriteToXml(writer, "Values");
				// Closing flushes the writer's buffer into the stream before ToArray copies it; a
				// MemoryStream still returns its bytes after being closed.
				writer.Close();
				stream.Flush();
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		public void FromXmlString(string xml)
		{
			using (StringReader sreader = new StringReader(xml))
			{
				XmlTextReader reader = new XmlTextReader(sreader);
				// With XmlResolver null, external references in the text are not fetched.
				reader.XmlResolver = null;
				ReadFromXml(reader);
				reader.Close();
			}
		}

		/// <summary>
		/// Snapshots nest, so each Pop restores the most recent Push that has not yet been popped.
		/// </summary>
		internal void Push()
		{
			if (_stack == null) _stack = new Stack();
			DictionaryEntry[] list = new DictionaryEntry[Count];
			CopyTo(list, 0);
			_stack.Push(list);
		}

		internal void Pop()
		{
			// Restores through base methods, bypassing the read-only check and all events. Throws
			// InvalidOperationException if Push never ran, or from Stack.Pop once every snapshot
			// has been popped.
			if (_stack == null) throw new InvalidOperationException();
			DictionaryEntry[] list = _stack.Pop() as DictionaryEntry[];
			if (list == null) throw new InvalidOperationException();
			base.Clear();
			foreach (DictionaryEntry de in list) base.Add(de.Key as string, de.Value as string);
		}

		#region IDictionary
		void IDictionary.Add(object key, object value)
		{
			// Non-string keys or values become null through the as casts before they reach the
			// typed members.
			Add(key as string, value as string);
		}

		void IDictionary.Clear()
		{
			Clear();
		}

		bool IDictionary.Contains(object key)
		{
			return ContainsKey(key as string);
		}

		IDictionaryEnumerator IDictionary.GetEnumerator()
		{
			return GetEnumerator() as IDictionaryEnumerator;
		}

		bool IDictionary.IsFixedSize
		{
			get { return false; }
		}

		bool IDictionary.IsReadOnly
		{
			get { return false; }
		}

		ICollection IDictionary.Keys
		{
			get { return Keys; }
		}

		void IDictionary.Remove(object key)
		{
			Remove(key as string);
		}

		ICollection IDictionary.Values
		{
			get { return Values; }
		}

		object IDictionary.this[object key]
		{
			get { return this[key as string]; }
			set { this[key as string] = value as string; }
		}
		#endregion

		#region ISerializable
		[Obsolete("Declared only for serialization compatability, do not use.", true), EditorBrowsable(EditorBrowsableState.Never)]
		public void Add(string value)
		{
			// Serialization breaks if this is hidden.
			throw new NotSupportedException();
		}

		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags=System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
		void System.Runtime.Serialization.ISerializable.GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			// We serialize as XML to support changes in the ways permissions are received.
			info.AddValue("Collection", ToXmlString());
		}

		private LicenseValuesDictionary(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			// Rebuilds the entries through FromXmlString, which adds them with Add while no event
			// handlers are attached yet.
			FromXmlString(info.GetString("Collection"));
		}
		#endregion
	}

	#endregion
}
