/*
 * Editing template for the general settings. It fills an XSLT editor, a CSS editor and a
 * display-count text box from the dictionary given to LoadProperties, and returns the edited
 * values through Properties. Empty stored XSLT or CSS falls back to the layout files config.xslt
 * and styles/feed.css. On read-back, text equal to those files is left out, so defaults are not
 * stored as copies. LoadProperties has to run before child controls are created, because
 * ApplyLocalizeToControls reads the stored dictionary; ToolPartBase calls it before adding the
 * template.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SocialAggregator.Configuration.Controls;
using Prirador.SocialAggregator.Helpers;

namespace Prirador.SocialAggregator.Configuration.Templates
{
    using System.Collections.Generic;

    public class SettingsToolPartTemplate : ToolPartTemplateBase
    {
        #region Overrides of ToolPartTemplateBase

        protected TextEditorControl DataSourceXslEditor;
        protected TextEditorControl DataSourceCssEditor;
        protected TextBox MaxDisplayCount;
        private IDictionary<string, object> _properties;

        protected override void OnInit(EventArgs e)
        {
            this.InitializeControls();
            base.OnInit(e);
        }

        protected override void CreateChildControls()
        {
            // The editors are filled every time child controls are built, including when
            // ToolPartBase calls RecreateChildControls after an apply, so they show the reloaded
            // values.
            this.ApplyLocalizeToControls();
            base.CreateChildControls();
        }

        internal override void RecreateChildControls()
        {
            base.RecreateChildControls();
        }

        protected override void OnPreRender(EventArgs e)
        {
            this.ApplyControlState();
            base.OnPreRender(e);
        }

        private void ApplyLocalizeToControls()
        {
            // Local control texts
            string xsl = GetTextProperty("_globalxslt");
            // An empty or missing stored stylesheet shows the layout default, so the user always
            // edits a complete stylesheet.
            if (string.IsNullOrEmpty(xsl))
            {
                this.DataSourceXslEditor.Text = WebHelper.GetLayoutFileAsString("config.xslt");
            }
            else
            {
                this.DataSourceXslEditor.Text = xsl;
            }

            string css = GetTextProperty("_globalcss");
            if (string.IsNullOrEmpty(css))
            {
                this.DataSourceCssEditor.Text = WebHelper.GetLayoutFileAsString("styles/feed.css");
            }
            else
            {
                this.DataSourceCssEditor.Text = css;
            }

            // The count is copied as text, so a stored int 10 shows as "10", and a missing or null
            // entry shows an empty box.
            string maxDisplayCount = GetTextProperty("MaxDisplayCount");
            this.MaxDisplayCount.Text = maxDisplayCount;
        }

        private void InitializeControls()
        {
        }

        private void ApplyControlState()
        {
        }

        public override void LoadProperties(IDictionary<string, object> props)
        {
            this._properties = props;
        }

        /// <summary>
        /// Each read builds a new dictionary from the current control text instead of returning the
        /// dictionary given to LoadProperties.
        /// </summary>
        public override IDictionary<string, object> Properties
        {
            get
            {
                return GetPropertiesValue();
            }
        }

        /// <summary>
        /// Collects the edited settings that differ from the defaults, together with the display count.
        /// </summary>
        /// <returns>Returns the collected properties.</returns>
        private IDictionary<string, object> GetPropertiesValue()
        {
            var properties = new Dictionary<string, object>();

            string css = WebHelper.GetLayoutFileAsString("styles/feed.css");
            // The comparison is exact string equality, so even a whitespace change from the layout
            // file counts as an edit and is kept.
            if (!css.Equals(this.DataSourceCssEditor.Text))
            {
                properties.Add("_globalcss", this.DataSourceCssEditor.Text);
            }

            var xsl = WebHelper.GetLayoutFileAsString("config.xslt");
            if (!xsl.Equals(this.DataSourceXslEditor.Text))
            {
                properties.Add("_globalxslt", this.DataSourceXslEditor.Text);
            }

            // The count is always included, even when empty, and parsing it is left to the tool
            // part.
            properties.Add("MaxDisplayCount", this.MaxDisplayCount.Text);

            return properties;
        }

        private void BackButtonClick(object sender, EventArgs e)
        {
            this.BackButtonClickHandler();
        }

        private void BackButtonClickHandler()
        {
        }

        /// <summary>
        /// Returns the stored value's ToString(), or an empty string when the key is absent or its
        /// value is null.
        /// </summary>
        private string GetTextProperty(string p)
        {
            if (this._properties.ContainsKey(p))
            {
                object value = this._properties[p];

                if (value != null)
                {
                    return value.ToString();
                }
            }
            return string.Empty;
        }

        #endregion
    }
}
