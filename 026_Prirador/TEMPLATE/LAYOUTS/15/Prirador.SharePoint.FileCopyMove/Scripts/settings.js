// Plainest form of the settings page script: each feature's own settings are enabled only while its box is ticked.
jQuery(function () {
    function follow(box, targets) {
        var update = function () { jQuery.each(targets, function (i, id) { jQuery("#" + id).prop("disabled", !jQuery("#" + box).is(":checked")); }); };
        jQuery("#" + box).change(update); update();
    }
    follow(cbFastSearchEnable, [txbFastSearchResultLenght]);
});
