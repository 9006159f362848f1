/*
 * Loads a stored form document for a list and hands it to a FormRenderer for display. FormType,
 * ListId, WebUrl and IsBound persist in view state, while FormName prefers a non-empty "FormName"
 * request parameter over any assigned value. Page_Load calls DataBind only while IsBound is false
 * and then sets it, so postbacks that keep view state skip reloading. DataBind fetches the
 * document and, only when one is found, sets FormExists and copies the settings onto the renderer
 * before binding it.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Prirador.BusinessFoundation.MetaForm;

namespace Prirador.SharePoint.ListFormDesigner
{
    public class FormDocumentViewControl : UserControl
    {
        #region Controls

        protected HtmlGenericControl OuterDiv;
        protected FormRenderer fRenderer;

        #endregion // Controls

        #region Properties

        private string formName = string.Empty;

        public string FormName
        {
            get
            {
                // A non-empty request value overrides whatever was assigned and is also written
                // back into the field, so later reads return it even if the setter ran.
                if (!string.IsNullOrEmpty(Request["FormName"])) formName = Request["FormName"];
                return formName;
            }
            set
            {
                formName = value;
            }
        }

        public ListFormType FormType
        {
            get
            {
                // Defaults to New when nothing was stored.
                if (ViewState["FormType"] != null) return (ListFormType)ViewState["FormType"];
                else return ListFormType.New;
            }
            set
            {
                ViewState["FormType"] = value;
            }
        }

        public string ListId
        {
            get
            {
                if (ViewState["ListId"] != null) return ViewState["ListId"].ToString();
                return string.Empty;
            }
            set
            {
                ViewState["ListId"] = value;
            }
        }

        public string WebUrl
        {
            get
            {
                if (ViewState["WebUrl"] != null) return ViewState["WebUrl"].ToString();
                return string.Empty;
            }
            set
            {
                ViewState["WebUrl"] = value;
            }
        }

        public bool IsBound
        {
            get
            {
                if (ViewState["IsBound"] != null) return (bool)ViewState["IsBound"];
                return false;
            }
            set
            {
                ViewState["IsBound"] = value;
            }
        }

        /// <summary>
        /// Not kept in view state: it is true only within a request whose DataBind found a
        /// document, and stays false on postbacks that skip DataBind.
        /// </summary>
        private bool formExists = false;

        public bool FormExists { get { return formExists; } }

        public string OuterCssClass
        {
            get
            {
                return OuterDiv.Attributes["class"];
            }
            set
            {
                OuterDiv.Attributes.Add("class", value);
            }
        }

        #endregion // Properties

        #region Page Events

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsBound)
            {
                DataBind();
                IsBound = true;
            }
        }

        #endregion // Page Events

        #region Methods

        public override void DataBind()
        {
            // A null result leaves FormExists false and the renderer untouched.
            FormDocument doc = MetaForm.SPFormController.LoadFormDocument(FormName, WebUrl, ListId, 3);
            if (doc != null)
            {
                formExists = true;
                // All renderer settings are assigned before fRenderer.DataBind so the renderer
                // binds with this request's values.
                fRenderer.FormDocumentData = doc;
                fRenderer.FormType = FormType;
                fRenderer.ListId = ListId;
                fRenderer.WebUrl = WebUrl;
                fRenderer.FormName = FormName;
                fRenderer.DataBind();
            }
        }

        #endregion
    }
}
