/*
 * Editor part that shows the About template. CreateChildControls loads AboutToolPartTemplate.ascx,
 * hands it the Properties dictionary and places it inside the ControlPanel provided by
 * SPEditorPart. ApplyChanges and SyncChanges only make sure the template exists, and nothing is
 * copied to or from the web part.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.ResourceUtilization.Controls.ToolParts;

namespace Prirador.ResourceUtilization.Controls.ToolParts
{
    internal class AboutToolPart : SPEditorPart
    {
        private System.Collections.Generic.Dictionary<string, object> _props;
        private ToolPartTemplateBase _tpl;

        public AboutToolPart(string ID, string Title) : base(ID, Title) { }


        #region Properties
        public string AboutTemplateFile
        {
            get
            {
                return "AboutToolPartTemplate.ascx";
            }
        }

        /// <summary>
        /// Принимает значения свойств, передавая их в шаблон
        /// </summary>
        public virtual Dictionary<string, object> Properties
        {
            get
            {
                // Created on first read and never filled here, so the template always receives an
                // empty dictionary.
                if (_props == null)
                {
                    _props = new System.Collections.Generic.Dictionary<string, object>();
                }
                return _props;
            }
        }

        #endregion

        #region Methods
        public override bool ApplyChanges()
        {
            EnsureChildControls();

            return true;
        }

        public override void SyncChanges()
        {
            EnsureChildControls();
        }
        #endregion

        #region Override Methods
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            _tpl = (ToolPartTemplateBase)this.Page.LoadControl(
                    string.Format("~/_controltemplates/15/Prirador.ResourceUtilization/{0}", this.AboutTemplateFile)
                    );
            // "PropertiesTemplate" is the same ID the other editor parts pass to FindControl when
            // applying changes.
            _tpl.ID = "PropertiesTemplate";
            _tpl.LoadProperties(this.Properties);
            this.ControlPanel.Controls.Add(_tpl);
        }
        #endregion
    }
}
