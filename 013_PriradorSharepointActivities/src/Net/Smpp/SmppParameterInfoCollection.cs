/*
 * Read-only list of parameter descriptions, looked up by position or by SmppParameterId. Outside
 * code fills it only through the constructors, and AddInternal lets code in the same assembly
 * append later.
 */
using System;
using System.Collections;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	/// <summary>
	/// Summary description for SmppParameterInfoCollection.
	/// </summary>
	public class SmppParameterInfoCollection : ReadOnlyCollectionBase
	{
		public SmppParameterInfoCollection() : base()
		{
		}
		public SmppParameterInfoCollection(SmppParameterInfo parameterInfo
			): base()
		{
			base.InnerList.Add(parameterInfo);
		}
		public SmppParameterInfoCollection(SmppParameterInfo[] list
			): base()
		{
			// A null element throws ArgumentNullException, and a null array makes the foreach
			// throw NullReferenceException.
			foreach(SmppParameterInfo info in list)
			{
				if(info == null)
				{
					throw new System.ArgumentNullException("list");
				}
				base.InnerList.Add(info);
			}
		}

		internal void AddInternal(SmppParameterInfo info)
		{
			base.InnerList.Add(info);
		}

		public virtual SmppParameterInfo[] ToArray()
		{
			return (SmppParameterInfo[])base.InnerList.ToArray(typeof(SmppParameterInfo));
		}

		public virtual SmppParameterInfo this[int index]
		{
			get
			{
				return (SmppParameterInfo)base.InnerList[index];
			}
		}

		public virtual SmppParameterInfo this[SmppParameterId Id]
		{
			get
			{
				// Linear search that returns the first description with this Id, or null;
				// SmppParameterCollection treats null as an unsupported parameter.
				foreach(SmppParameterInfo info in base.InnerList)
				{
					if(info.Id == Id)
					{
						return info;
					}
				}
				return null;
			}
		}

		public virtual bool Contains(SmppParameterInfo message)
		{
			// Matches by Equals, which SmppParameterInfo doesn't override, so only the same
			// instance is found.
			return base.InnerList.Contains(message);
		}

		public virtual int IndexOf(SmppParameterInfo message)
		{
			return base.InnerList.IndexOf(message);
		}
		public virtual bool Contains(SmppParameterId Id)
		{
			return (this.IndexOf(Id) != -1);
		}
		public virtual int IndexOf(SmppParameterId Id)
		{
			for(int i = 0; i < base.InnerList.Count; i++)
			{
				if(((SmppParameterInfo)base.InnerList[i]).Id == Id)
				{
					return i;
				}
			}
			return -1;
		}
	}
}
