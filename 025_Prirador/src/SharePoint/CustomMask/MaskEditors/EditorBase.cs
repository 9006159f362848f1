#region

using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.SharePoint.CustomMask.FieldEditors;

#endregion

namespace Prirador.SharePoint.CustomMask.MaskEditors
{
    /// <summary>
    /// Base control for editing one part of a mask value; subclasses override GetValue, SetValues
    /// and Validate.
    /// </summary>
    public class EditorBase : WebControl
    {
        private MaskDescriptor _mask;
        public MaskDescriptor Mask
        {
            get { return this._mask; }
            set { this._mask = value; }
        }
        public virtual string GetValue() { return null; }

        public virtual void SetValues(string p, string fieldCase) { }

        /// <summary>
        /// Sets the fore color of the control from an HTML color. If the given color is incorrect, Color.Black is used.
        /// </summary>
        /// <param name="cntrl">The control to color.</param>
        /// <param name="htmlColor">The HTML color.</param>
        protected void SetForeColor(WebControl cntrl, string htmlColor)
        {
            try
            {
                cntrl.ForeColor = System.Drawing.ColorTranslator.FromHtml(htmlColor);
            }
            catch
            {
                cntrl.ForeColor = System.Drawing.Color.Black;
            }
        }

        #region Validations

        /// <summary>
        /// Starts as false, so a subclass must set it once validation passes.
        /// </summary>
        protected 	bool _isValid	= false;
        public	bool IsValid			
        {
            get { return this._isValid; }
            set	{ this._isValid = value; 	}
        }

        #region error messages
        protected 	string	_errorMessage;
        public	string ErrorMessage					
        {
            get	{ return this._errorMessage;	}
            set	{ this._errorMessage = value;	}
        }
        #endregion
        // validation
        public virtual void Validate(string value) { }

        #endregion // validations
    }
}
