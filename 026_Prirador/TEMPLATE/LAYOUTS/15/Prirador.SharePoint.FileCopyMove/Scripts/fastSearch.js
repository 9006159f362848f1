// Plainest form of the fast search: asks FastSearchService.aspx for the text typed, lists the hits with boxes
// and keeps the ticked items' ids (comma separated) in the hidden field the server reads.
var Prirador = Prirador || {};
Prirador.CopyMove = Prirador.CopyMove || {};
Prirador.CopyMove.FastSearch = {
    // init(site URL, list id, hidden field id), as FastSearchControl.InitializeSearch writes it.
    init: function (siteUrl, listId, hiddenId) { this.siteUrl = siteUrl; this.listId = listId; this.hiddenId = hiddenId; },
    search: function () {
        var self = this;
        jQuery.getJSON("/_layouts/Prirador.SharePoint.FileCopyMove/FastSearchService.aspx",
            { SiteUrl: this.siteUrl, ListId: this.listId, SearchQuery: jQuery("#priradorFastSearchQuery").val() },
            function (data) {
                var box = jQuery("#priradorFastSearchResults").empty();
                jQuery.each(data.items || [], function (i, item) {
                    box.append(jQuery("<label/>").append(jQuery("<input type='checkbox'/>").val(item.uniqueId).change(function () { self.keep(); }), " ", jQuery("<a/>").attr("href", item.url).text(item.name)), "<br/>");
                });
            });
    },
    keep: function () {
        jQuery("#" + this.hiddenId).val(jQuery("#priradorFastSearchResults input:checked").map(function () { return this.value; }).get().join(","));
    },
    Download: function (url) { window.location = url; }
};
