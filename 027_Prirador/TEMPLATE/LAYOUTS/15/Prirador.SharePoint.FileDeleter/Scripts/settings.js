// Settings page (plainest form): the fast search length and fields are editable only while fast search is on.
// The page's globals name the controls' client ids (cbFastSearchEnable, txbFastSearchResultLenght).
window.addEventListener("load", function () {
    var enable = document.getElementById(cbFastSearchEnable), length = document.getElementById(txbFastSearchResultLenght);
    if (!enable || !length) return;
    var sync = function () { length.readOnly = !enable.checked; };
    enable.addEventListener("click", sync);
    sync();
});
