using System;

using System.ComponentModel;
namespace Prirador.SharePoint.ImageSlider.Helpers
{
    /// <summary>
    /// Lets an enum value stand for its Description text in settings and back again.
    /// </summary>
    public class EnumUtils
    {
        /// <summary>
        /// Gets the string value of enumeration item.
        /// </summary>
        /// <param name="value">The enum item whose value is to be retrieved.</param>
        /// <returns>The value/description of the item.</returns>
        public static string stringValueOf(Enum value)
        {
            //get the attribute first
            DescriptionAttribute[] attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            // Only the first Description attribute is used. Values without one fall back to their
            // name.
            if (attributes.Length > 0)
            {
                return attributes[0].Description;
            }
            else
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Retrieves the corresponding enumeration value of the specified string.
        /// Value can be the string representation of the enum value or the description
        /// text specifed via <see cref="System.ComponentModel.DescriptionAttribute"/>.
        /// </summary>
        /// <param name="value">The value whose enum is to be retrieved.</param>
        /// <param name="enumType">The type of the enumeration.</param>
        /// <returns>The corresponding enum value if found</returns>
        /// <exception cref="ArgumentException">The string is not a description or value of the specified enum.</exception>
        public static object enumValueOf(string value, Type enumType)
        {
            // Names are tested in declaration order and the first whose description or name equals
            // the string wins, so duplicate descriptions resolve to the earliest member.
            string[] names = Enum.GetNames(enumType);
            foreach (string name in names)
            {
                // The comparison is ordinal and case-sensitive. A member that has a Description
                // only matches that text, not its own name.
                if (stringValueOf((Enum)Enum.Parse(enumType, name)).Equals(value))
                {
                    return Enum.Parse(enumType, name);
                }
            }

            throw new ArgumentException("The string is not a description or value of the specified enum.");
        }
    }
}
