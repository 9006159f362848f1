/*
 * Builds a list with one EnumContainer per public constant of the enum T, holding the boxed value,
 * its int value and a display text. The text starts as the constant's name and is replaced by the
 * DescriptionAttribute text when there is one. That text is then used as a key into TextResources,
 * so a resource string wins whenever one is found.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.ComponentModel;

namespace Prirador.SharePoint.GanttView.Filters
{
    /// <summary>
    /// Build a list of an Enum. 
    /// Uses Description attributes and text resources for localization
    /// </summary>
    public class EnumCollection<T> : List<EnumContainer>
        where T : struct
    {
        public EnumCollection()
        {
            Type enumType = typeof(T);

            // The struct constraint also admits value types such as int that are not enums, so the
            // check can only happen at run time, when the collection is constructed.
            if (!enumType.IsEnum)
            {
                throw new ArgumentException("This class only supports Enum types");
            }
            // The Static flag keeps only the named constants of the enum and skips its instance
            // value field.
            FieldInfo[] fields = typeof(T).GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach (FieldInfo field in fields)
            {
                EnumContainer container = new EnumContainer();
                container.EnumOriginalValue = field.GetValue(null);
                container.EnumValue = (int)field.GetValue(null);
                container.EnumDescription = field.Name; // Default

                // Extract the actual description if there is one
                object[] attribs = field.GetCustomAttributes(false);
                foreach (object attrib in attribs)
                {
                    if (attrib is DescriptionAttribute)
                    {
                        // The description doubles as the resource key; a missing or empty resource
                        // leaves the description text in place.
                        container.EnumDescription = ((DescriptionAttribute)attrib).Description;
                        // For Localization Support
                        string resText = TextResources.ResourceManager.GetString(container.EnumDescription);

                        // Try explicit Resource first
                        if (string.IsNullOrEmpty(resText))
                            break;
                        else
                            container.EnumDescription = resText;
                        break;
                    }
                }
                Add(container);
            }
        }
    }
}
