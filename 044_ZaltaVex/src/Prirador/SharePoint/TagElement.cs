using System;


namespace Prirador.SharePoint
{
    /// <summary>
    /// Serializable Tag object, including name and popularity (number of references)
    /// </summary>
    public class TagElement : IComparable<TagElement>
    {
        // Fields
        private string name;
        /// <summary>
        /// Popularity is the reference count and defaults to 0.
        /// </summary>
        private int popularity;

        // Properties
        public string TagName
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public int Popularity
        {
            get
            {
                return popularity;
            }
            set
            {
                popularity = value;
            }
        }

        // Methods (Constructors)
        public TagElement()
        {

        }

        public TagElement(string tagName)
            : this()
        {
            TagName = tagName;
        }

        public TagElement(string tagName, int popularity)
            : this(tagName)
        {
            Popularity = popularity;
        }

        /// <summary>
        /// Comparing method used to compare Tag objects by Popularity
        /// </summary>
        /// <param name="other">object to be compared</param>
        /// <returns>Result of comparison, using Popularity comparison method</returns>
        public int CompareTo(TagElement other)
        {
            // Sorting is ascending, least used first. A null other throws a
            // NullReferenceException.
            return Popularity.CompareTo(other.Popularity);
        }
    }
}
