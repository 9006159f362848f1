/*
 * Builds a list of property entries from the public instance properties of T, one per browsable
 * property, each with a name and a description. These entries are sorted, and any static global
 * entries come ahead of them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Controls;

namespace Prirador.SharePoint.ResourceUtilizationView.Filters
{
	public class TypePropertyCollection<T> : List<PropertyData>
	{
		/// <summary>
		/// As a static field of a generic class, each T keeps its own list. It is read only at
		/// construction, so it must be set beforehand to be included.
		/// </summary>
		private static List<PropertyData> _globalProperties;

		public static List<PropertyData> GlobalProperties
		{
			get { return TypePropertyCollection<T>._globalProperties; }
			set { TypePropertyCollection<T>._globalProperties = value; }
		}

		public TypePropertyCollection()
		{
			List<PropertyData> typeProperties = new List<PropertyData>();
			List<PropertyInfo> properties = new List<PropertyInfo>(typeof(T).GetProperties(BindingFlags.Public|BindingFlags.Instance));
			foreach (var prop in properties)
			{
				object[] browsableArray = prop.GetCustomAttributes(typeof(BrowsableAttribute), true);
				// A property with no Browsable attribute counts as browsable; only
				// Browsable(false) excludes it.
				if (browsableArray == null || browsableArray.Length == 0 || ((BrowsableAttribute)browsableArray[0]).Browsable)
				{
					object[] attributes = prop.GetCustomAttributes(typeof(DescriptionAttribute), true);
					if(attributes != null && attributes.Length>0)
					{
						typeProperties.Add( new PropertyData{ Description = ((DescriptionAttribute)attributes[0]).Description,
							                                PropertyName  = prop.Name });
					}
					else
					{
						// Without a Description attribute the label falls back to the bracketed
						// form, so a property Name gives "[Task.Name]" whatever T is.
						typeProperties.Add (new PropertyData
						{
							Description = String.Format("[{0}.{1}]", "Task", prop.Name),
							PropertyName = prop.Name
						});
					} 
				}
			}
			
			// Only these entries are sorted, by PropertyData's own comparison; the global entries
			// keep their order and come first.
			typeProperties.Sort();

			if(TypePropertyCollection<T>.GlobalProperties != null)
				AddRange(TypePropertyCollection<T>.GlobalProperties);
			
			AddRange(typeProperties);
		}
	}

	public class TasksTypePropertyCollection : TypePropertyCollection<ResourceInfo> { }

}
