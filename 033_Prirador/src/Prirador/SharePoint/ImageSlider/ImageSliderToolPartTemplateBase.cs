using System.Collections.Generic;
using System.Web.UI;

namespace Prirador.SharePoint.ImageSlider
{
    /// <summary>
    /// Base of the slider's tool-part templates (user controls): the editor part hands them the web part's
    /// settings (LoadProperties), asks them to show them (BindValues) and reads back what they hold (Properties).
    /// </summary>
    public abstract class ImageSliderToolPartTemplateBase : UserControl
    {
        public virtual void BindValues() { }

        public abstract void LoadProperties(IDictionary<string, object> props);

        public abstract IDictionary<string, object> Properties { get; }
    }
}
