using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Prirador.SharePoint.ResourceUtilizationView
{
	/// <summary>
	/// A list of ResourceInfo values that reads and writes the SharePoint form, with the items
	/// separated by ";#".
	/// </summary>
	public class ResourceInfoCollection: System.Collections.ObjectModel.ObservableCollection<ResourceInfo>
	{
		/// <summary>
		/// Converts SharePoint string representation of ResourceInfoCollection into the object
		/// </summary>
		public static ResourceInfoCollection Parse(string text)
		{
			if (text == null)
				throw new ArgumentNullException("text");

			ResourceInfoCollection ret = new ResourceInfoCollection();

			ResourceInfo resourceInfo;
			// Each pass takes one item off the front of the text; parsing stops at the first part
			// TryParse rejects, and the rest is dropped without error.
			while (ResourceInfo.TryParse(text, out resourceInfo))
			{
				ret.Add(resourceInfo);
				// The +2 skips the two-character ";#" separator after the item's SharePoint text.
				int index = resourceInfo.SharePointValue.Length + 2;
				if (index < text.Length)
				{
					text = text.Substring(index);
				}
				else
				{
					text = String.Empty;
				}
			}

			return ret;
		}

		/// <summary>
		/// Gets string repersentation of object
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			bool infirst = true;
			foreach (var item in this)
			{
				if (!infirst)
					sb.Append(", ");
				// This display form uses names only, so it cannot be parsed back; use
				// ToSharePointValue for a round trip.
				sb.Append(item.Name);
				infirst = false;
			}
			return sb.ToString();
		}

		/// <summary>
		/// Converts object into SharePoint string representation
		/// </summary>
		public string ToSharePointValue()
		{
			StringBuilder sb = new StringBuilder();
			bool infirst = true;
			foreach (var item in this)
			{
				if (!infirst)
					sb.Append(";#");
				sb.Append(item.SharePointValue);
				infirst = false;
			}
			return sb.ToString();
		}
		

		/// <summary>
		/// Clone object
		/// </summary>
		/// <returns>Copy of object</returns>
		public ResourceInfoCollection Clone()
		{

			ResourceInfoCollection New = new ResourceInfoCollection();
			foreach (var item in this)
			{
				New.Add(item.Clone());
			}
			return New;
		}


		/// <summary>
		/// Removes duplicate values from collection
		/// </summary>
		/// <param name="items">Collection for processing</param>
		public static void RemoveDuplicated(ResourceInfoCollection items) 
		{

			if (items == null)
				throw new ArgumentNullException("items");
			Dictionary<string, object> temp = new Dictionary<string, object>();
			// Walking from the end keeps indexes valid while removing, and the last item of each
			// name is the one kept.
			for (int i = items.Count - 1; i >= 0; i--)
			{
				ResourceInfo item = items[i];
				if (temp.ContainsKey(item.Name))
				{
					items.RemoveAt(i);
				}
				else
				{
					temp.Add(item.Name, null);
				}
			}
		}

		/// <summary>
		/// Sorts items by display name
		/// </summary>
		public void Sort()
		{
			this.Sort(Comparer<ResourceInfo>.Default);
		}

		/// <summary>
		/// Sorts items by using specified comparer
		/// </summary>
		public void Sort(IComparer<ResourceInfo> comparer)
		{
			// An insertion sort keeps equal items in their order, and items are assigned back in
			// place so observers see replace events.
			for (int j = 1; j < this.Count; j++)
			{
				ResourceInfo key = this[j];
				int i;
				// Any positive result counts as greater.
				for (i = j; i > 0 && comparer.Compare(this[i - 1], key) > 0; i--)
				{
					this[i] = this[i - 1];
				}
				this[i] = key;
			}
		}

	}
}
