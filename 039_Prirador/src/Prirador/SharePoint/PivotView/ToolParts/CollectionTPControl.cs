/*
 * Edits a collection's name in a tool part. ApplyProperties copies a CollectionProperties value
 * into the text box. GetProperties builds a fresh value from whatever the text box holds.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.PivotView.ToolParts
{
    using Helpers;

    public class CollectionTPControl : UserControl
    {
        #region Members
        protected Label lblName;
        protected TextBox tbxName;
        #endregion

        #region Event methods
        
        #region Init
        /// <summary>
        /// Set control's content properties
        /// </summary>
        private void InitControlContent()
        {
            lblName.Text = ResourceHelper.GetLocalizedString("tpCollection_Name");
        }
        protected override void OnInit(EventArgs e)
        {
            InitControlContent();
        }
        #endregion
        protected override void OnLoad(EventArgs e)
        {
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// When properties is null, the text box keeps its current text rather than being cleared.
        /// </summary>
        internal void ApplyProperties(ToolPartProperties.CollectionProperties properties)
        {
            if (properties == null)
                return;

            tbxName.Text = properties.Name;
        }
        /// <summary>
        /// Only Name is filled in. A new object is returned on each call, so changing it does not
        /// affect the control.
        /// </summary>
        internal ToolPartProperties.CollectionProperties GetProperties()
        {
            return new ToolPartProperties.CollectionProperties
            {
                Name = tbxName.Text
            };
        }
        #endregion
    }
}
