using System;
using System.Text;

namespace Prirador.SharePoint.FileUploader
{
    /// <summary>
    /// Represents SharePoint Lookup/LookupMulty field value
    /// </summary>
    public class ResourceInfo : IComparable
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public int ID { get; set; }


        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the tag.
        /// </summary>
        /// <value>The tag.</value>
        public object Tag { get; set; }

        /// <summary>
        /// Converts the string representation of an int;label to an ResourceInfo.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        public static bool TryParse(string text, out ResourceInfo result)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            result = null;

            // Splits on the two-character ";#" token, so "5;#Sales" yields ID 5 and Name "Sales";
            // anything after the second token is ignored here.
            string[] items = text.Split(new[] { ";#" }, StringSplitOptions.None);

            // Text without ";#" gives one item and fails, including an empty string.
            if (items.Length < 2)
            {
                return false;
            }

            int rId;

            // A non-numeric ID also fails, leaving result null.
            if (!int.TryParse(items[0], out rId))
            {
                return false;
            }

            result = new ResourceInfo
                         {
                             ID = rId,
                             Name = items[1]
                         };
            return true;
        }

        /// <summary>
        /// Converts the string representation of an int;label to an ResourceInfo.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static ResourceInfo Parse(string text)
        {
            ResourceInfo result;
            if (TryParse(text, out result))
            {
                return result;
            }

            // Only ever thrown for format problems; a null text fails earlier with
            // ArgumentNullException from TryParse.
            throw new FormatException("Couldn't parse string '" + text + "'.");
        }

        /// <summary>
        /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </returns>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Gets the SP value.
        /// </summary>
        /// <value>The SP value.</value>
        public string SharePointValue
        {
            get
            {
                // Inverse of TryParse: ID 5 and Name "Sales" give "5;#Sales".
                return string.Format("{0};#{1}", ID, Name);
            }

        }

        /// <summary>
        /// Concatenates the specified ResourceInfo objects.
        /// </summary>
        /// <param name="resources">The ResourceInfo objects.</param>
        /// <returns>System.String.</returns>
        public static string SplitToString(params ResourceInfo[] resources)
        {
            // Joins display names only, e.g. "A, B"; IDs are dropped, so the result cannot be
            // parsed back.
            StringBuilder sb = new StringBuilder();
            bool isFirst = true;
            foreach (ResourceInfo p in resources)
            {
                if (!isFirst)
                {
                    sb.Append(", ");
                }

                sb.Append(p.Name);
                isFirst = false;
            }
            return sb.ToString();
        }


        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            ResourceInfo x = obj as ResourceInfo;

            // Equality is by ID alone; two items with the same ID and different names are equal,
            // which matches GetHashCode using only ID.
            return this == x;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        /// <summary>
        /// Compares two ResourceInfo instances.
        /// </summary>
        /// <param name="x">first value.</param>
        /// <param name="y">secont value.</param>
        /// <returns>True if succesfuul</returns>
        public static bool operator ==(ResourceInfo x, ResourceInfo y)
        {
            // Compare references, via object instance.
            // Otherwise, == will become an endless recursion.
            if (object.ReferenceEquals(x, null) != object.ReferenceEquals(y, null))
            {
                return false;
            }

            // If both are null, or both are same instance, return true.
            if (object.ReferenceEquals(x, null))
            {
                return true;
            }

            // Reached only when both are non-null, so y cannot be null here.
            if (x.ID == y.ID)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares two ResourceInfo instances
        /// </summary>
        /// <param name="x">first value.</param>
        /// <param name="y">secont value.</param>
        /// <returns>True if successful.</returns>
        public static bool operator !=(ResourceInfo x, ResourceInfo y)
        {
            return !(x == y);
        }

        /// <summary>
        /// Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.
        /// </summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            ResourceInfo b = obj as ResourceInfo;

            // Null or a non-ResourceInfo sorts this instance after it.
            if (b == null)
            {
                return 1;
            }

            // Orders by Name first; a null Name throws here.
            var result = Name.CompareTo(b.Name);
            if (result == 0)
            {
                // Equal names fall back to ID in descending order, so IDs 3 and 7 with the same
                // name put 7 first.
                return -1 * ID.CompareTo(b.ID);
            }

            return result;
        }

        internal ResourceInfo Clone()
        {
            // Shallow copy: Tag is shared with the original.
            return (ResourceInfo)MemberwiseClone();
        }
    }
}
