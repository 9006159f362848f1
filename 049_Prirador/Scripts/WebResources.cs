// The two client scripts the web part references from its assembly (GetScriptReferences), as web resources.
[assembly: System.Web.UI.WebResource("Prirador.SocialAggregator.prirador.feeds.debug.js", "text/javascript")]
[assembly: System.Web.UI.WebResource("Prirador.SocialAggregator.prirador.popup.debug.js", "text/javascript")]
