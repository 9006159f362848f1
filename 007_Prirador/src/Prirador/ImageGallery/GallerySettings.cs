/*
 * Holds the configuration for one gallery, keyed by a web and list pair: whether thumbnails are
 * used, their width and height, and flags for adding jQuery and enabling the gallery. The settings
 * store fills it from a list item and writes it back field by field.
 */
using System;

namespace Prirador.ImageGallery
{
    class GallerySettings
    {
        private Guid m_webId;
        private Guid m_listId;
        private bool m_useThumbnail;
        private double m_thumbWidth;
        private double m_thumbHeight;
        private bool m_addJQuery;
        private bool m_isEnabled;
        public Guid WebId { get { return m_webId; } set { m_webId = value; } }
        public Guid ListId { get { return m_listId; } set { m_listId = value; } }

        public bool UseThumbnails { get { return m_useThumbnail; } set { m_useThumbnail = value; } }
        public double ThumbWidth { get { return m_thumbWidth; } set { m_thumbWidth = value; } }
        public double ThumbHeight { get { return m_thumbHeight; } set { m_thumbHeight = value; } }
        public bool AddJquery { get { return m_addJQuery; } set { m_addJQuery = value; } }
        public bool IsEnabled { get { return m_isEnabled; } set { m_isEnabled = value; } }
        /// <summary>
        /// Only the two identifiers are set here, so the flags start false and both sizes start at
        /// zero until the caller or the store assigns them.
        /// </summary>
        public GallerySettings(Guid webId, Guid listId)
        {
            this.WebId = webId;
            this.ListId = listId;
        }
    }
}
