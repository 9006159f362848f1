/*
 * Builds the list of filterable properties of T by reflection, taking public instance properties
 * not marked Browsable(false). Each is labelled by its DescriptionAttribute text, or as
 * "[Task.Name]" when there is none. GlobalProperties come first, in their own order, followed by
 * the reflected entries sorted by Description.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
namespace Prirador.SharePoint.GanttView.Filters
{
    public class TypePropertyCollection<T> : List<PropertyData>
    {
        /// <summary>
        /// Each closed generic type has its own static list, and a change affects only instances
        /// created after it.
        /// </summary>
        private static List<PropertyData> globalProperties;

        public static List<PropertyData> GlobalProperties { get { return TypePropertyCollection<T>.globalProperties; } set {TypePropertyCollection<T>.globalProperties = value;} } 

        public TypePropertyCollection()
        {
            List<PropertyData> list = new List<PropertyData>();

            List<System.Reflection.PropertyInfo> properties = new List<System.Reflection.PropertyInfo>(typeof(T).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance));

            foreach (var pi in properties)
            {
                object[] attributes = pi.GetCustomAttributes(typeof(BrowsableAttribute), true);
                // A property with no BrowsableAttribute counts as browsable.
                if (attributes == null || attributes.Length <= 0 || ((BrowsableAttribute)attributes[0]).Browsable)
                {
                    object[] descs = pi.GetCustomAttributes(typeof(DescriptionAttribute), true);
                    if (descs != null && descs.Length > 0)
                    {
                        list.Add(new PropertyData { Description = ((DescriptionAttribute)descs[0]).Description, PropertyName = pi.Name });
                    }
                    else
                    {
                        // For example, a property Title with no description is shown as
                        // "[Task.Title]".
                        list.Add(new PropertyData { Description = string.Format("[Task.{0}]", pi.Name), PropertyName = pi.Name });
                    }
                }
            }

            list.Sort();
            if (GlobalProperties != null)
                AddRange(GlobalProperties);

            AddRange(list);
        }
    }

}
