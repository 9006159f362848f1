using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.ImageSlider
{
    /// <summary>
    /// The tool part that hosts one of the slider's templates (/_controltemplates/15/Prirador.SharePoint.ImageSlider/):
    /// it hands the template the web part's settings and stores what the template gives back.
    /// </summary>
    public class ImageSliderEditorPart : EditorPart
    {
        private readonly string templateName;
        private ImageSliderToolPartTemplateBase template;

        public ImageSliderEditorPart(string templateName) { this.templateName = templateName; Title = templateName.Replace("ToolPartTemplate", ""); }

        private ImageSliderWebPart WebPart { get { return (ImageSliderWebPart)WebPartToEdit; } }

        protected override void CreateChildControls()
        {
            template = (ImageSliderToolPartTemplateBase)Page.LoadControl("/_controltemplates/15/Prirador.SharePoint.ImageSlider/" + templateName + ".ascx");
            template.ID = "Template";
            template.LoadProperties(WebPart.GetSettings());
            Controls.Add(template);
        }

        /// <summary>The template shows the stored settings when the pane opens; on postbacks it keeps what was posted.</summary>
        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            EnsureChildControls();
            if (!Page.IsPostBack) template.BindValues();
        }

        public override bool ApplyChanges()
        {
            EnsureChildControls();
            WebPart.ApplySettings(template.Properties);
            return true;
        }

        public override void SyncChanges() { }
    }
}
