// Plainest form of the products list's script: the contact dialog (a frame; ContactInfo reloads this page) and the status bar.
var PriradorProductsList = {
    openContactInfoDialog: function (closable) {
        var frame = document.createElement("iframe");
        frame.src = "ContactInfo.aspx";
        frame.style.width = "600px";
        frame.style.height = "300px";
        document.body.appendChild(frame);
    },
    showStatusBar: function (html, color) {
        var bar = document.getElementById("PriradorStatusBar");
        bar.innerHTML = html;
        bar.style.backgroundColor = color;
    }
};
