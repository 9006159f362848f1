using Prirador.SharePoint.FilterExpression;

namespace Prirador.SharePoint.FormExtender
{
    /// <summary>
    /// The client-side filter provider the field settings page names (in no folder; see the FilterExpression map): the
    /// list's fields and conditions as the CAML provider gives them, its expression kept as JSSource.
    /// </summary>
    public class JSFilterExpressionProvider : CamlFilterExpressionProvider
    {
        public string JSSource
        {
            get { return CamlSource; }
            set { CamlSource = value; }
        }
    }
}
