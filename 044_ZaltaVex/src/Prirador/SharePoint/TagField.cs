using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Web;

namespace Prirador.SharePoint
{
    public class TagField : SPFieldMultiColumn
    {
        #region Members

        // Used to store values temporary. This handles problems with preserving changes between requests, which occur 
        // when user cancels editing.
        private static Dictionary<int, string> updatedTagsListProperty = new Dictionary<int, string>();
        private static Dictionary<int, string> updatedAllowAddTagsProperty = new Dictionary<int, string>();
        protected string titleSave;
        private string tagsListProperty;
        private string allowAddTagsProperty;
        #endregion Members

        #region Constructors

        /// <summary>
        /// Constructor to initialize an empty field.
        /// </summary>
        /// <param name="fields">Fields collection to which this field must be added.</param>
        /// <param name="fieldName">Name of the custom field.</param>
        public TagField(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
            Init();
        }
        /// <summary>
        /// Constructor to initialize an empty field.
        /// </summary>
        /// <param name="fields">Fields collection to which this field must be added.</param>
        /// <param name="typeName">Type of the custom field.</param>
        /// <param name="displayName">Display name of the custom field.</param>
        public TagField(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
            Init();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The property for storing the name of the list to derive keyword values from
        /// </summary>
        public string TagsListProperty
        {
            get
            {
                // A value held for the current request overrides the stored one, so the editor's
                // new-field choice is seen before the field is saved.
                lock (updatedTagsListProperty)
                    return updatedTagsListProperty.ContainsKey(ContextId) ? updatedTagsListProperty[ContextId] : tagsListProperty;
            }
            set { tagsListProperty = value; }
        }
        /// <summary>
        /// The property for storing whether users may add new tags
        /// </summary>
        public string AllowAddTagsProperty
        {
            get
            {
                lock (updatedAllowAddTagsProperty)
                    return updatedAllowAddTagsProperty.ContainsKey(ContextId) ? updatedAllowAddTagsProperty[ContextId] : allowAddTagsProperty;
            }
            set { allowAddTagsProperty = value; }
        }

        /// <summary>
        /// Gets the context id.
        /// </summary>
        /// <value>The context id.</value>
        public int ContextId
        {
            get
            {
                // Keyed by the hash code of the current SPContext object rather than by field, so
                // fields sharing a request share one slot; code without a context always uses key
                // 0.
                if (SPContext.Current != null)
                    return SPContext.Current.GetHashCode();
                else
                    return 0;
            }
        }

        /// <summary>
        /// Update property temporary
        /// </summary>
        /// <param name="value"></param>
        public void UpdateTagsListProperty(string value)
        {
            lock (updatedTagsListProperty)
                updatedTagsListProperty[ContextId] = value;
        }
        /// <summary>
        /// Update property temporary
        /// </summary>
        /// <param name="value"></param>
        public void UpdateAllowAddTagsProperty(string value)
        {
            lock (updatedAllowAddTagsProperty)
                updatedAllowAddTagsProperty[ContextId] = value;
        }
        /// <summary>
        /// Return the custom rendering control defined for the field type.
        /// </summary>
        /// <returns>Returns the default field rendering control.</returns>
        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                BaseFieldControl fieldRenderingControl = new TagsFieldControl();
                fieldRenderingControl.FieldName = InternalName;

                return fieldRenderingControl;
            }
        }

        /// <summary>
        /// Gets the validated string.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public override string GetValidatedString(object value)
        {
            // Returns an empty string when value is null.
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// This function is called when this class's properties are updated
        /// </summary>
        public override void Update()
        {
            // Copies the effective values, including any held for this request, into the field
            // schema before saving it.
            this.SetCustomProperty("TagsListProperty", this.TagsListProperty);
            this.SetCustomProperty("AllowAddTagsProperty", this.AllowAddTagsProperty);
          
            base.Update();

            // Cleanup temporary properties
            lock (updatedTagsListProperty)
                if (updatedTagsListProperty.ContainsKey(ContextId)) updatedTagsListProperty.Remove(ContextId);
            lock (updatedAllowAddTagsProperty)
                if (updatedAllowAddTagsProperty.ContainsKey(ContextId)) updatedAllowAddTagsProperty.Remove(ContextId);
        }

        #endregion Properties

        #region Methods
        /// <summary>
        /// Common initialization
        /// </summary>
        private void Init()
        {
            // A field whose internal name differs keeps its display title as StaticName, and the
            // title becomes "TagField"; OnAdded restores the title from StaticName.
            if (this.InternalName != "TagField")
            {
                this.StaticName = this.Title;
                this.Title = "TagField";
            }

            // Concatenating with an empty string turns a missing custom property into an empty
            // string instead of null.
            this.TagsListProperty = this.GetCustomProperty("TagsListProperty") + "";
            this.AllowAddTagsProperty = this.GetCustomProperty("AllowAddTagsProperty") + "";
        }


        /// <summary>
        /// Handles adding event receivers when the custom field has been added.
        /// </summary>
        /// <param name="op"></param>
        public override void OnAdded(SPAddFieldOptions op)
        {
            base.OnAdded(op);
            this.Title = StaticName;

            // Retrieve the parent list of the custom field.           
            SPList list = ParentList;

            // Use the SPEventReceiverDefinitionCollection.Add method to add the events to the new list.
            if (list != null)
                list.EventReceivers.Add(SPEventReceiverType.ItemDeleting, "Prirador.SharePoint.TaggingFeature, Version=1.0.0.0, Culture=neutral, PublicKeyToken=8749603b9b394f95", "Prirador.SharePoint.TagsDeleteReceiver");

            // Saves the restored title and pushes any held property values into the schema.
            Update();
        }

        #endregion Methods
    }
}
