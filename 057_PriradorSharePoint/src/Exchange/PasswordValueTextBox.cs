/*
 * Renders a text box that is always in password mode but still writes the current text into the
 * value attribute, so an entered value reappears after a postback.
 */
using System.Web.UI.WebControls;
using System.Web.UI;

namespace Prirador.SharePoint.Exchange
{
    /// <summary>
    /// 自定义密码框
    /// </summary>
    public class PasswordValueTextBox : TextBox
    {

        /// <summary>
        /// 控制显示
        /// </summary>
        /// <param name="writer"></param>
        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            this.TextMode = TextBoxMode.Password;
            base.AddAttributesToRender(writer);
            string text = this.Text;
            // Empty text adds no value attribute.
            if (text.Length > 0)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Value, text);
            }
        }
    }
}
