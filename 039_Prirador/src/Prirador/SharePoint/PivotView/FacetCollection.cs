using System;
using Prirador.SharePoint.PivotView;

namespace Prirador.SharePoint.PivotView
{
    /// <summary>
    /// Marked serializable so instances can be stored and read back as a whole; renaming or
    /// removing fields can stop older stored copies from loading.
    /// </summary>
    [Serializable]
    public class FacetCollection
    {
        #region Private Varibales
        private Guid id;
        private string name;
        private string icon;
        private string brandImage;
        private string additionalSearchText;
        private bool enableBingSearch;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        /// <summary>
        /// Gets or sets the icon.
        /// </summary>
        /// <value>The icon.</value>
        public string Icon
        {
            get { return icon; }
            set { icon = value; }
        }
        /// <summary>
        /// Gets or sets the brand image.
        /// </summary>
        /// <value>The brand image.</value>
        public string BrandImage
        {
            get { return brandImage; }
            set { brandImage = value; }
        }
        /// <summary>
        /// Gets or sets the additional search text.
        /// </summary>
        /// <value>The additional search text.</value>
        public string AdditionalSearchText
        {
            get { return additionalSearchText; }
            set { additionalSearchText = value; }
        }
        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        /// <value>The ID.</value>
        public Guid ID
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// False unless set; the parameterised constructor resets it to false, and the
        /// parameterless one leaves the default, which is also false.
        /// </summary>
        public bool EnableBingSearch
        {
            get { return enableBingSearch; }
            set { enableBingSearch = value; }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Leaves ID as Guid.Empty and every string null, so callers that build an empty instance
        /// must assign an ID themselves if identity matters.
        /// </summary>
        public FacetCollection()
        {

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="FacetCollection"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="icon">The icon.</param>
        /// <param name="brandImage">The brand image.</param>
        /// <param name="additionalSearchText">The additional search text.</param>
        public FacetCollection(string name, string icon, string brandImage, string additionalSearchText)
        {
            this.name = name;
            this.icon = icon;
            this.brandImage = brandImage;
            this.additionalSearchText = additionalSearchText;
            // Each call makes a new identity, so two collections built with the same name and
            // settings still differ by ID.
            this.ID = Guid.NewGuid();
            this.enableBingSearch = false;
        }
        #endregion
    }
}
