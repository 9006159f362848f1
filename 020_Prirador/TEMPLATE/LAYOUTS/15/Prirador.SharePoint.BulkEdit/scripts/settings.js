// The settings page's script (plainest form): the fast search options show only while fast search is on.
window.addEventListener("load", function () {
    var enable = document.getElementById(cbFastSearchEnable);
    if (!enable) return;
    var follow = function () {
        var ids = [txbFastSearchResultLenght, ddlSource, lbSelected, btnAdd, btnRemove];
        for (var i = 0; i < ids.length; i++) { var c = document.getElementById(ids[i]); if (c) c.style.display = enable.checked ? "" : "none"; }
    };
    enable.addEventListener("click", follow);
    follow();
});
