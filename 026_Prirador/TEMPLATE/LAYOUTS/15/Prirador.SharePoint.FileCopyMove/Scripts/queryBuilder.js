// Plainest form of the CAML builder's show/hide: a link before each builder that hides or shows it.
var Prirador = Prirador || {};
Prirador.CopyMove = Prirador.CopyMove || {};
Prirador.CopyMove.QueryBuilder = {
    init: function (hideText, showText) {
        jQuery(function () {
            jQuery(".vsCamlBuilder").each(function () {
                var builder = jQuery(this), link = jQuery("<a href='#'/>").text(hideText);
                link.click(function () { builder.toggle(); link.text(builder.is(":visible") ? hideText : showText); return false; });
                builder.before(link);
            });
        });
    }
};
