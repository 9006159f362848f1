namespace Prirador.SharePoint.GanttView
{
    using System;
    using System.Text;

    /// <summary>
    /// A resource is identified by its list ID for equality and hashing, but by Name for ordering
    /// and display, so two entries can be equal yet sort apart.
    /// </summary>
    public class ResourceInfo : IComparable
    {
        #region ID Property

        /// <summary>
        /// The <see cref="_ID"/> field's name.
        /// </summary>
        private int _ID;
        /// <summary>
        /// Gets or sets the <see cref="ID"/> value.
        /// </summary>
        public int ID
        {
            get
            {
                return _ID;
            }
            set 
            { 
                _ID = value; 
            }
        }
        #endregion

        #region Name Property

        /// <summary>
        /// The <see cref="_Name"/> field's name.
        /// </summary>
        private string _Name = null;
        /// <summary>
        /// Gets or sets the <see cref="Name"/> value.
        /// </summary>
        public string Name
        {
            get
            {
                return _Name;
            }
            set 
            { 
                _Name = value; 
            }
        }
        #endregion

        #region Tag Property

        /// <summary>
        /// The <see cref="_Tag"/> field's name.
        /// </summary>
        private object _Tag;
        /// <summary>
        /// Gets or sets the <see cref="Tag"/> value.
        /// </summary>
        public object Tag
        {
            get
            {
                return _Tag;
            }
            set
            {
                _Tag = value;
            }
        }
        #endregion

        #region TryParse Method

        /// <summary>
        /// Tries to the parse.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        public static bool TryParse(string text, out ResourceInfo result)
        {
            // Null text throws rather than returning false; only a present but malformed value
            // yields false.
            if (text == null)
                throw new ArgumentNullException("text");

            result = null;
            // Only the first two parts are read, so "5;#Ann;#7;#Bob" yields ID 5 and Name "Ann"
            // and the rest is ignored. The collection parser relies on this to read one entry at a
            // time.
            string[] text_parts = text.Split(new string[] { ";#" }, StringSplitOptions.None);
            // Text without ";#" gives a single part and fails here, as does an empty string.
            if (text_parts.Length < 2)
                return false;
            int id;
            if (!int.TryParse(text_parts[0], out id))
                return false;

            result = new ResourceInfo();
            result.ID = id;
            // Name may be empty, as in "5;#", and parsing still succeeds.
            result.Name = text_parts[1];
            return true;
        }
        #endregion

        #region Parse Method

        /// <summary>
        /// Parses the specified text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        /// <exception cref="System.FormatException"></exception>
        public static ResourceInfo Parse(string text)
        {
            ResourceInfo result;
            if (TryParse(text, out result))
                return result;
            throw new FormatException("Couldn't parse string '" + text + "'.");
        }
        #endregion

        #region ToString Method

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return Name;
        }
        #endregion

        #region SharePointValue Property

        /// <summary>
        /// Gets the value that should be used for a SharePoint list item.
        /// </summary>
        public string SharePointValue
        {
            get
            {
                // Builds the inverse of TryParse; for ID 5 and Name "Ann" this gives "5;#Ann".
                return string.Format("{0};#{1}", ID, Name);
            }
        }
        #endregion

        #region SplitToString Methods

        /// <summary>
        /// Splits to string.
        /// </summary>
        /// <param name="resources">The resources.</param>
        /// <returns></returns>
        public static string SplitToString(params ResourceInfo[] resources)
        {
            StringBuilder result = new StringBuilder();
            bool first = true;
            // An empty array gives an empty string, and a null element throws when its Name is
            // read.
            foreach (var r in resources)
            {
                if (!first)
                {
                    result.Append(", ");
                }
                result.Append(r.Name);
                first = false;
            }
            return result.ToString();
        }
        #endregion

        #region Other RefactoredMethods

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
        /// <returns>
        /// 	<c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            ResourceInfo param = obj as ResourceInfo;
            // Anything that is not a ResourceInfo becomes null here, so it equals this instance
            // only if this were null, which never holds for an instance call.
            return this == param;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            // Hashes on ID alone to stay consistent with ==, which ignores Name and Tag.
            return ID.GetHashCode();
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator ==(ResourceInfo x, ResourceInfo y)
        {
            // Exactly one side is null, so the two cannot be equal.
            if (ReferenceEquals(x, null) != ReferenceEquals(y, null)) return false;
            // Both sides are null at this point and count as equal.
            if (ReferenceEquals(x, null)) return true;
            // Only the ID is compared; names may differ.
            if (x.ID == y.ID)
                return true;
            return false;
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator !=(ResourceInfo x, ResourceInfo y)
        {
            return !(x == y);
        }


        #region IComparable Members

        public int CompareTo(object obj)
        {
            var entity = obj as ResourceInfo;
            // A null or foreign object sorts before this instance.
            if (entity == null)
                return 1;
            // The comparison is by Name with the current culture, and a null Name on this instance
            // throws.
            return Name.CompareTo(entity.Name);
        }

        #endregion

        #endregion

        #region Clone Method

        internal ResourceInfo Clone()
        {
            // The copy is shallow, so the clone shares the same Tag object.
            return (ResourceInfo)MemberwiseClone();
        }
        #endregion
    }
}
