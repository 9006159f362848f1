/*
 * Holds an event-args type for collection changes, a string list with optional case-insensitive
 * lookup and XML round-tripping, and a runner for small native code blocks. StringCollection
 * stores its items in InnerList from WithEventsCollection. It writes one element per item with the
 * value in an attribute, and ReadXml reads them back using the same element and attribute names.
 * NativeStubRunner picks one of the two static byte arrays by process bitness and makes that
 * array's memory executable. It then calls into the array with a caller-supplied buffer that the
 * call may fill.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Carries the action and the affected element of a change, both settable after construction.
	/// </summary>
	internal class CollectionChangeArgs : System.EventArgs
	{
		private object _element;

		private CollectionChangeAction _action;

		public CollectionChangeArgs()
		{
		}

		public CollectionChangeArgs(CollectionChangeAction action, object element)
		{
			_element = element;
			_action = action;
		}

		public object Element
		{
			get
			{
				return _element;
			}
			set
			{
				_element = value;
			}
		}

		public CollectionChangeAction Action
		{
			get
			{
				return _action;
			}
			set
			{
				_action = value;
			}
		}
	}

	[Serializable]
	internal sealed class StringCollection : WithEventsCollection
	{
		private bool _caseSensitive;

		public StringCollection()
		{
		}

		public string this[int index]
		{
			get
			{
				return InnerList[index] as string;
			}
			set
			{
				InnerList[index] = value;
			}
		}

		public bool CaseSensitive
		{
			get
			{
				return _caseSensitive;
			}
			set
			{
				_caseSensitive = value;
			}
		}

		public int AppendItem(string s)
		{
			return InnerList.Add(s);
		}

		public void AppendRange(string[] value)
		{
			if (value == null)
				return;
			foreach (string s in value)
				this.AppendItem(s);
		}

		public void AppendCollection(StringCollection value)
		{
			if (value == null)
				return;
			foreach (string s in value)
				this.AppendItem(s);
		}

		public void InsertAt(int index, string value)
		{
			InnerList.Insert(index, value);
		}

		public void RemoveItem(string value)
		{
			InnerList.Remove(value);
		}

		public void CopyToArray(string[] array, int index)
		{
			InnerList.CopyTo(array, index);
		}

		/// <summary>
		/// An exact IndexOf match is tried first. Only when CaseSensitive is false and that fails
		/// does a linear scan compare ignoring case. With items ["Alpha"], "ALPHA" gives 0 by
		/// default and -1 once CaseSensitive is true.
		/// </summary>
		public int FindIndex(string value)
		{
			int i = InnerList.IndexOf(value);
			if (_caseSensitive || i >= 0)
				return i;

			for (i = 0; i < this.Count; ++i)
			{
				if (string.Compare(this.InnerList[i] as string, value, true) == 0)
					return i;
			}
			return -1;
		}

		public bool ContainsItem(string value)
		{
			return this.FindIndex(value) >= 0;
		}

		/// <summary>
		/// An empty collection writes nothing, not even the wrapper element. With collectionName
		/// "List", items ["a"] and default names, the output is &lt;List&gt;&lt;Item value="a"
		/// /&gt;&lt;/List&gt;.
		/// </summary>
		public void WriteXml(XmlWriter writer, string collectionName, string itemName, string valuePropName)
		{
			if (this.Count == 0)
				return;

			SecurityGuard.ThrowIfNull(writer, "writer");

			if (itemName == null)
				itemName = "Item";

			if (valuePropName == null)
				valuePropName = "value";

			if (collectionName != null)
				writer.WriteStartElement(collectionName);
			foreach (string s in this)
			{
				writer.WriteStartElement(itemName);
				writer.WriteAttributeString(valuePropName, s);
				writer.WriteEndElement();
			}
			if (collectionName != null)
				writer.WriteEndElement();
		}

		/// <summary>
		/// With a collectionName, the reader must already sit on that element, or false is returned
		/// before anything is read or cleared. Without one, at most a single item element is read.
		/// </summary>
		public bool ReadXml(XmlReader reader, string collectionName, string itemName, string valuePropName, bool clear)
		{
			SecurityGuard.ThrowIfNull(reader, "reader");

			if (itemName == null)
				itemName = "Item";

			if (valuePropName == null)
				valuePropName = "value";

			if (collectionName != null)
			{
				if (reader.Name != collectionName)
					return false;
				reader.Read();
			}

			if (clear)
				this.Clear();

			for (; !reader.EOF; )
			{
				reader.MoveToContent();
				// Start elements with another name are entered with Read rather than skipped, so
				// an item element nested inside them is still collected.
				if (reader.IsStartElement())
				{
					if (reader.Name == itemName)
					{
						string value = reader.GetAttribute(valuePropName);

                        // Item elements lacking the value attribute are passed over without adding
                        // an entry.
                        if (value != null)
                        {
                            this.AppendItem(value);
                        }
						reader.Read();

						if (collectionName == null)
							break;
					}
					else
						reader.Read();
				}
				else
				{
					// An end element stops the loop. The wrapper's end element is consumed after the loop.
					if (collectionName == null)
						reader.Read();
					break;
				}
			}

			if (collectionName != null)
				reader.Read();
			return true;
		}
	}
	internal class X86Stub
	{
		public X86Stub()
		{
		}
		/// <summary>
		/// Raw native instructions for a 32-bit process, run by NativeStubRunner.RunStub; X64Stub
		/// holds the 64-bit counterpart.
		/// </summary>
		internal static byte[] Code = new byte[] { 0x55, 0x8B, 0xEC, 0x60, 0x8B, 0x7D, 0x10, 0x33, 0xC0, 0x0F, 0xA2, 0x89, 0x07, 0x89, 0x5F, 0x04, 0x89, 0x4F, 0x08, 0x89, 0x57, 0x0C, 0x33, 0xC0, 0x40, 0x0F, 0xA2, 0x89, 0x47, 0x10, 0x81, 0xE3, 0xFF, 0xFF, 0xFF, 0x00, 0x89, 0x5F, 0x14, 0x89, 0x4F, 0x18, 0x89, 0x57, 0x1C, 0xB8, 0x00, 0x00, 0x00, 0x80, 0x0F, 0xA2, 0x3D, 0x01, 0x00, 0x00, 0x80, 0x72, 0x13, 0xB8, 0x01, 0x00, 0x00, 0x80, 0x0F, 0xA2, 0x89, 0x47, 0x20, 0x89, 0x5F, 0x24, 0x89, 0x4F, 0x28, 0x89, 0x57, 0x2C, 0x61, 0x33, 0xC0, 0xC9, 0xC2, 0x10, 0x00 };
	}
	internal class X64Stub
	{
		public X64Stub()
		{
		}
		internal static byte[] Code = new byte[] { 0x53, 0x48, 0x33, 0xC0, 0x0F, 0xA2, 0x41, 0x89, 0x00, 0x41, 0x89, 0x58, 0x04, 0x41, 0x89, 0x48, 0x08, 0x41, 0x89, 0x50, 0x0C, 0x48, 0x33, 0xC0, 0x48, 0xFF, 0xC0, 0x0F, 0xA2, 0x41, 0x89, 0x40, 0x10, 0x48, 0x81, 0xE3, 0xFF, 0xFF, 0xFF, 0x00, 0x41, 0x89, 0x58, 0x14, 0x41, 0x89, 0x48, 0x18, 0x41, 0x89, 0x50, 0x1C, 0x48, 0xB8, 0x00, 0x00, 0x00, 0x80, 0x00, 0x00, 0x00, 0x00, 0x0F, 0xA2, 0x48, 0x3D, 0x01, 0x00, 0x00, 0x80, 0x72, 0x1C, 0x48, 0xB8, 0x01, 0x00, 0x00, 0x80, 0x00, 0x00, 0x00, 0x00, 0x0F, 0xA2, 0x41, 0x89, 0x40, 0x20, 0x41, 0x89, 0x58, 0x24, 0x41, 0x89, 0x48, 0x28, 0x41, 0x89, 0x50, 0x2C, 0x48, 0x33, 0xC0, 0x48, 0xFF, 0xC0, 0x5B, 0xC3 };
	}
	[System.Security.SuppressUnmanagedCodeSecurity()]
	internal sealed class NativeStubRunner
	{
		/// <summary>
		/// Win32 PAGE_EXECUTE_READWRITE protection value.
		/// </summary>
		private const int PageExecuteReadWrite = 0x40;

		private NativeStubRunner()
		{
		}

		/// <summary>
		/// Changes the protection of the memory pages holding the managed array. A failure is
		/// turned into an exception built from the last Win32 error code.
		/// </summary>
		private static void SetExecutable(byte[] code)
		{
			int oldProtect;

			if (!NativeMethods.VirtualProtect(code, new IntPtr(code.Length), PageExecuteReadWrite, out oldProtect))
			{
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			}
		}

		/// <summary>
		/// The array is passed to CallWindowProcW as the window procedure, with a zero window
		/// handle, message 0, the buffer as the first parameter and its length as the second.
		/// Because the buffer is marshaled In/Out, whatever the native code writes reaches the
		/// caller's array. A nonzero return yields true, and buffer must not be null, since its
		/// Length is read.
		/// </summary>
		public static bool RunStub(byte[] buffer)
		{
			byte[] code = NativeMethods.Is64Bit ? X64Stub.Code : X86Stub.Code;
			// The code arrays are static, so each call re-applies the protection to the same
			// shared array.
			SetExecutable(code);

			IntPtr ret = CallWindowProc(code, IntPtr.Zero, 0, buffer, new IntPtr(buffer.Length));
			return ret != IntPtr.Zero;
		}

		[DllImport("user32", EntryPoint = "CallWindowProcW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
		private static extern IntPtr CallWindowProc([In] byte[] code, IntPtr hund, int dwMsg, [In, Out] byte[] buffer, IntPtr dw2);
	}
}
