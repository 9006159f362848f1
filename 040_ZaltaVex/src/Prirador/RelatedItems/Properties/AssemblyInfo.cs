using System.Web.UI;

// The script RelatedItemsControl registers with RegisterClientScriptResource (Scripts/RelatedSupport.js, embedded).
[assembly: WebResource("Prirador.RelatedItems.Scripts.RelatedSupport.js", "text/javascript")]
