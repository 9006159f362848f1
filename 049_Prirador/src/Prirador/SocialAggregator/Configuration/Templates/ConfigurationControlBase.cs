using System;
using System.Collections.Generic;

namespace Prirador.SocialAggregator.Configuration.Templates
{
    using Microsoft.SharePoint;
    using System.IO;
    using System.Web.UI;
    using Prirador.SocialAggregator.Configuration.Controls;

    /// <summary>
    /// Provides basic implementation for the custom template control.
    /// It is the base class for custom templates.
    /// </summary>
    public class LicenseControlBase : UserControl
    {
        protected internal object License
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Provides basic implementation for the custom template control.
    /// It is the base class for custome templates.
    /// </summary>
    public class ToolPartTemplateBase : LicenseControlBase
    {
        #region Methods

        /// <summary>
        /// Method is used by configuration editor.
        /// </summary>
        /// <param name="data">Data to serialize.</param>
        /// <returns>Returns serilized string</returns>
        public string SerializeData(object data)
        {
            LosFormatter losf = new LosFormatter(true, string.Empty);
            StringWriter sw = new StringWriter();
            losf.Serialize(sw, data);
            return sw.ToString();
        }

        /// <summary>
        /// Method is used by configuration editor.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>Returns deserialized object</returns>
        public object DeserializeData(string data)
        {
            LosFormatter losf = new LosFormatter(true, string.Empty);
            StringWriter sw = new StringWriter();
            var result = losf.Deserialize(data);
            return result;
        }

        public void Page_Load(object sender, EventArgs e)
        {
        }

        #endregion

        #region Instance Interface

        /// <summary>
        /// Property is used by configuration editor.
        /// </summary>
        public virtual IDictionary<string, object> Properties
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Method is used by configuration editor.
        /// </summary>
        /// <param name="props">custome properties to load</param>
        public virtual void LoadProperties(IDictionary<string, object> props)
        {
        }

        /// <summary>
        /// Method is used by configuration editor.
        /// </summary>
        /// <param name="field">SPField which displays the field to be edited.</param>
        /// <returns>Returns true if the field is of a supported type and not hidden.</returns>
        [CLSCompliant(false)]
        public bool ShowField(SPField field)
        {
            if (field.Type == SPFieldType.Counter ||
                field.Type == SPFieldType.DateTime ||
                field.Type == SPFieldType.Text ||
                field.Type == SPFieldType.URL ||
                field.Type == SPFieldType.User ||
                field.Type == SPFieldType.Note ||
                field.Type == SPFieldType.AllDayEvent ||
                field.Type == SPFieldType.Calculated ||
                field.Type == SPFieldType.Number ||
                field.Type == SPFieldType.Choice ||
                field.Type == SPFieldType.Lookup ||
                field.Type == SPFieldType.File)
            {
                if (!field.Hidden)
                {
                    return true;
                }
            }

            return false;
        }

        internal virtual void RecreateChildControls()
        {
            this.CreateChildControls();
        }

        #endregion
    }
}
