using System;
using System.Collections;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// The Smpp parameter info collection.
	/// </summary>
	public class SmppParameterInfoCollection : ReadOnlyCollectionBase
	{
		/// <summary>
		/// Initializes a new instance of the SmppParameterInfoCollection class.
		/// </summary>
		public SmppParameterInfoCollection()
		{
		}

		/// <summary>
		/// Initializes a new instance of the SmppParameterInfoCollection class
		/// with the specified injected parameter.
		/// </summary>
		/// <param name="info">The injected info.</param>
		public SmppParameterInfoCollection(SmppParameterInfo info)
		{
			InnerList.Add(info);
		}

		/// <summary>
		/// Initializes a new instance of the SmppParameterInfoCollection class
		/// with the specified injected list.
		/// </summary>
		/// <param name="list">The injected list.</param>
		public SmppParameterInfoCollection(SmppParameterInfo[] list)
		{
			foreach (SmppParameterInfo item in list)
			{
				// A null entry throws ArgumentNullException naming the list, so no collection is
				// built that holds null items.
				if (item == null)
					throw new ArgumentNullException("list");
				else
					InnerList.Add(item);
			}
		}

		/// <summary>
		/// This is the only way to add after construction. Because it is internal, the collection
		/// is read-only outside the assembly. It checks neither for null nor for repeated ids.
		/// </summary>
		internal void InnerAdd(SmppParameterInfo info)
		{
			InnerList.Add(info);
		}

		/// <summary>
		/// Returns an array containing all SmppParameterInfo entries.
		/// </summary>
		/// <returns>Array of SmppParameterInfo containing all info in the collection</returns>
		public virtual SmppParameterInfo[] ToArray()
		{
			return (SmppParameterInfo[])InnerList.ToArray(typeof(SmppParameterInfo));
		}

		/// <summary>
		/// Gets the specific info at the specified zero-based index.
		/// </summary>
		/// <param name="index">Zero based index of collection entry.</param>
		/// <value>The SmppParameterInfo entry stored at the specified index.</value>
		public virtual SmppParameterInfo this[int index]
		{
			get { return ((SmppParameterInfo)(InnerList[index])); }
		}
		
		/// <summary>
		/// Gets the specific item having the specified parameter id.
		/// </summary>
		/// <param name="Id">Specified parameter id.</param>
		/// <value>The SmppParameterInfo entry having the specified parameter id.</value>
		public virtual SmppParameterInfo this[SmppParameterId Id]
		{
			get
			{
				// This is a linear scan in which the first info with a matching id wins if ids
				// repeat. Null means the id is not declared, which SmppParameterCollection turns
				// into NotSupportedParameterException.
				foreach (SmppParameterInfo i in InnerList)
				{
					if (i.Id == Id)
						return i;
				}
				return null;
			}
		}

		/// <summary>
		/// Determines whether the specified SmppParameterInfo message is located in the collection.
		/// </summary>
		/// <param name="message">Specified SmppParameterInfo message to search for.</param>
		/// <returns>True if the SmppParameterInfo is located in the current instance; otherwise false.</returns>
		public virtual bool Contains(SmppParameterInfo message)
		{
			// SmppParameterInfo does not override Equals, so this compares references. Use
			// Contains(SmppParameterId) to test by id.
			return (InnerList.Contains(message));
		}

		/// <summary>
		/// Finds the zero-based index of the first occurrence of the specified
		/// SmppParameterInfo within the entire current instance.
		/// </summary>
		/// <param name="message">Specified SmppParameterInfo entry to search for.</param>
		/// <returns>The zero-based index of the first occurrence of the specified SmppParameterInfo
		/// entry, if found; otherwise, -1.</returns>
		public virtual int IndexOf(SmppParameterInfo message)
		{
			return InnerList.IndexOf(message);
		}
		
		/// <summary>
		/// Determines whether the specified SmppParameterInfo message is located in the collection.
		/// </summary>
		/// <param name="Id">Specified parameter id.</param>
		/// <returns>True if the SmppParameterInfo is located in the current instance; otherwise false.</returns>
		public virtual bool Contains(SmppParameterId Id)
		{
			return IndexOf(Id) != -1;
		}

		/// <summary>
		/// Finds the zero-based index of the first occurrence of the specified
		/// parameter id within the entire current instance.
		/// </summary>
		/// <param name="Id">Specified Id to search for.</param>
		/// <returns>The zero-based index of the first occurrence of the specified parameter id
		/// entry, if found; otherwise, -1.</returns>
		public virtual int IndexOf(SmppParameterId Id)
		{
			for (int i = 0; i < InnerList.Count; i++)
			{
				if (((SmppParameterInfo)InnerList[i]).Id == Id)
				{
					return i;
				}
			}
			// -1 means the id is absent, and Contains(SmppParameterId) relies on that value.
			return -1;
		}
	}
}
