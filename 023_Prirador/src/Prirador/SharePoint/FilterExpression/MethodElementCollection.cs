using System;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Represents a method collection
	/// </summary>
	[Serializable]
	public class MethodElementCollection : Collection<MethodElement>
	{
		#region	Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="MethodElementCollection"/> class.
		/// </summary>
		public MethodElementCollection()
		{
		}
		#endregion

		#region	Public Properties
		/// <summary>
		/// Searches the collection for an element that has an key that mapps
		/// to the =specified key.
		/// </summary>
		/// <param name="key">The key of MethodElement to search in the collection.</param>
		public MethodElement this[string key]
		{
			// Linear search that returns the first element with a matching key, or null if none
			// match. The match is ordinal and case-sensitive.
			get
			{
				foreach (MethodElement element in this)
				{
					if (element.Key == key)
						return element;
				}

				return null;
			}
		}
		#endregion
	}
}
