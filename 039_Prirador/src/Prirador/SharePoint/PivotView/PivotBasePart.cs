/*
 * Holds the saved configuration of a pivot web part as eight plain strings, on top of
 * AjaxBasePart. Each property pairs a private backing field, initialised to an empty string, with
 * the same three attributes: saved through web part personalization, kept in shared storage, and
 * hidden from the browsable property editor. Every getter turns a null or empty field into
 * string.Empty, so readers never receive null, even after a caller assigns null. No property
 * parses or checks its contents; what the strings hold is decided by the code that reads and
 * writes them.
 */
using System;
using Microsoft.SharePoint.WebPartPages;


namespace Prirador.SharePoint.PivotView

{
    /// <summary>
	/// The actual core of the client web part that contains all the functionality
    /// </summary>
    public class PivotBasePart : AjaxBasePart
    {
        #region GENERICS
        /// <summary>
        /// contenerization of a list of data source fields modified by the user
        /// </summary>
        private string _DataSourcesProps = string.Empty;
        /// <summary>
        /// These three attributes let the web part framework save the value with the part in shared
        /// rather than per-user storage, while keeping it out of the tool pane's editable
        /// properties; without Personalizable the value would not be saved with the part.
        /// </summary>
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Shared)]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(false)]
        public string DataSourcesProps
        {
            get
            {
                // Returns string.Empty in place of null, so assigning null through the setter and
                // reading it back gives an empty string, not null.
                if (!String.IsNullOrEmpty(_DataSourcesProps))
                    return _DataSourcesProps;
                else
                    return string.Empty;
            }
            // Stores whatever is assigned, including null, without checking its format.
            set { _DataSourcesProps = value; }
        }

        /// <summary>
        /// contenerization of a Data Entract Object Collection
        /// </summary>
        private string _CollectionProps = string.Empty;
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Shared)]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(false)]
        public string CollectionProps
        {
            get
            {
                // Uses the same null-to-empty rule as the other getters, so code reading the
                // stored collection can skip a null check.
                if (!String.IsNullOrEmpty(_CollectionProps))
                    return _CollectionProps;
                else
                    return string.Empty;
            }
            set { _CollectionProps = value; }
        }
        /// <summary>
        /// The backing field starts empty, so a newly added part reports an empty configuration
        /// until a value is saved.
        /// </summary>
        private string _FacetCategoriesProps = string.Empty;
        /// <summary>
        /// Containerization of a list of configured facet categories
        /// </summary>
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Shared)]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(false)]
        public string FacetCategoriesProps
        {
            get
            {
                if (!String.IsNullOrEmpty(_FacetCategoriesProps))
                    return _FacetCategoriesProps;
                else
                    return string.Empty;
            }
            set { _FacetCategoriesProps = value; }
        }
        /// <summary>
        /// Containerization of a object associated with a user action
        /// </summary>
        private string _ActionProps = string.Empty;
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Shared)]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(false)]
        public string ActionProps
        {
            get
            {
                // An unset action container reads as an empty string.
                if (!String.IsNullOrEmpty(_ActionProps))
                    return _ActionProps;
                else
                    return string.Empty;
            }
            set { _ActionProps = value; }
        }

        /// <summary>
        /// Containerization of the view shown by default to the user
        /// </summary>
        private string _DefaultViewMode = string.Empty;
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Shared)]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(false)]
        public string DefaultViewMode
        {
            get
            {
                // With no stored value, the default view reads as an empty string rather than
                // null.
                if (!String.IsNullOrEmpty(_DefaultViewMode))
                    return _DefaultViewMode;
                else
                    return string.Empty;
            }
            set { _DefaultViewMode = value; }
        }

        /// <summary>
        /// Force the web part to reload Control, rebinding all interfaces
        /// </summary>
        private string _WebPartReload = string.Empty;
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Shared)]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(false)]
        public string WebPartReload
        {
            get
            {
                // Empty means no reload value has been stored; this getter never returns null
                // either.
                if (!String.IsNullOrEmpty(_WebPartReload))
                    return _WebPartReload;
                else
                    return string.Empty;
            }
            set { _WebPartReload = value; }
        }

        /// <summary>
        /// Container for Toolbar Custom commands
        /// </summary>
        private string _ToolBarCustomActionProps = string.Empty;
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Shared)]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(false)]
        public string ToolBarCustomActionProps
        {
            get
            {
                // Toolbar command storage follows the same rule: null and empty both come back as
                // string.Empty.
                if (!String.IsNullOrEmpty(_ToolBarCustomActionProps))
                    return _ToolBarCustomActionProps;
                else
                    return string.Empty;
            }
            set { _ToolBarCustomActionProps = value; }
        }


        /// <summary>
        /// Containerization of Cache properties
        /// </summary>
        private string _CacheProps = string.Empty;
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Shared)]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(false)]
        public string CacheProps
        {
            get
            {
                // Reads as string.Empty when no cache settings have been stored.
                if (!String.IsNullOrEmpty(_CacheProps))
                    return _CacheProps;
                else
                    return string.Empty;
            }
            // Like every setter in this class, assignment skips the empty-string default, so a
            // stored null is only hidden by the getter.
            set { _CacheProps = value; }
        }
        #endregion
    }
}
