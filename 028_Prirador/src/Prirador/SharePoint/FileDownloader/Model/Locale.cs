/*
 * Holds every client-side UI string as a data contract property. Each DataMember Name is the JSON
 * key the script side reads, for example Client_Close is serialized as "close". The constructor
 * fills all of them in one reflection pass. A new string therefore only needs a new property with
 * a DataMember name, and it is looked up by the property's own name.
 */
using System.Runtime.Serialization;
using Prirador.SharePoint.FileDownloader.Helpers;

namespace Prirador.SharePoint.FileDownloader.Model
{
    [DataContract]
    public class Locale
    {
        /// <summary>
        /// Key names mix snake case and camel case (please_dontClose, tree_View, optionsText);
        /// clients must use them exactly as written, since DataMember Name sets the serialized key.
        /// </summary>
        [DataMember(Name = "working_on_it")]
        public string Client_Working_On_It { get; set; }

        [DataMember(Name = "please_wait")]
        public string Client_Please_Wait { get; set; }

        [DataMember(Name = "creating_archive")]
        public string Client_Creating_Archive { get; set; }

        [DataMember(Name = "please_dontClose")]
        public string Client_Dont_Close { get; set; }

        [DataMember(Name = "something_wrong")]
        public string Client_Something_Wrong { get; set; }

        [DataMember(Name = "or")]
        public string Client_Or { get; set; }

        [DataMember(Name = "and")]
        public string Client_And { get; set; }

        [DataMember(Name = "is_equal_to")]
        public string Client_Is_Equal_To { get; set; }

        [DataMember(Name = "is_not_equal_to")]
        public string Client_Is_Not_Equal_To { get; set; }

        [DataMember(Name = "is_greater_than")]
        public string Client_Is_Greater_Than { get; set; }

        [DataMember(Name = "is_less_than")]
        public string Client_Is_Less_Than { get; set; }

        [DataMember(Name = "is_greater_than_or_equal_to")]
        public string Client_Is_Greater_Than_Or_Equal_To { get; set; }

        [DataMember(Name = "is_less_than_or_equal_to")]
        public string Client_Is_Less_Than_Or_Equal_To { get; set; }

        [DataMember(Name = "begins_with")]
        public string Client_Begins_With { get; set; }

        [DataMember(Name = "contains")]
        public string Client_Contains { get; set; }

        [DataMember(Name = "none")]
        public string Client_None { get; set; }

        [DataMember(Name = "tree_View")]
        public string Client_TreeView { get; set; }

        [DataMember(Name = "filter_View")]
        public string Client_FilterView { get; set; }

        [DataMember(Name = "fast_Search")]
        public string Client_FastSearch { get; set; }

        [DataMember(Name = "taxonomy_Picker")]
        public string Client_TaxonomyPicker { get; set; }

        [DataMember(Name = "close")]
        public string Client_Close { get; set; }

        // Fast search localization
        [DataMember(Name = "search_isnot_configured")]
        public string Client_Search_Isnot_Configured { get; set; }

        [DataMember(Name = "search_placeholder")]
        public string Client_Search_placeholder { get; set; }

        [DataMember(Name = "search_noresults")]
        public string Client_Search_Noresults { get; set; }

        [DataMember(Name = "show_items")]
        public string Client_Show_Items { get; set; }

        [DataMember(Name = "when_Column")]
        public string Client_When_Column { get; set; }

        [DataMember(Name = "show_more_columns")]
        public string Client_Show_More_Columns { get; set; }

        [DataMember(Name = "no_taxonomy_fields")]
        public string Client_No_Taxonomy_Fields { get; set; }
        [DataMember(Name = "more")]
        public string Client_More { get; set; }
        [DataMember(Name = "view")]
        public string Client_View { get; set; }

        [DataMember(Name = "optionsText")]
        public string Client_Options_Text { get; set; }

        [DataMember(Name = "cancelButtonText")]
        public string Client_Cancel_Button_Text { get; set; }

        [DataMember(Name = "downloadButtonText")]
        public string Client_Download_Button_Text { get; set; }

        [DataMember(Name = "configureWebPartText")]
        public string Client_Configure_WebPart_Text { get; set; }

        /// <summary>
        /// Walks the public properties and sets each one to the localized string keyed by the
        /// property name. For example, Client_Please_Wait gets
        /// "Client_Please_Wait".GetLocalizedString(); the JSON key please_wait plays no part in the
        /// lookup.
        /// </summary>
        public Locale()
        {
            var props = this.GetType().GetProperties();
            foreach (var prop in props)
            {
                // SetValue with a string works only because every property here is a string; a
                // property of another type would make SetValue throw an ArgumentException.
                prop.SetValue(this, prop.Name.GetLocalizedString());
            }
        }
    }
}
