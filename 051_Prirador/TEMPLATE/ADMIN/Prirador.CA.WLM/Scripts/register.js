// Plainest form of the registration pages' script: shows the offline form (machine code, activation code) and the status bar.
var PriradorRegister = {
    showOfflineForm: function (link) {
        document.getElementById("PriradorOfflineForm").style.display = "";
        if (link) link.style.display = "none";
    },
    showMachineCode: function () { PriradorRegister.showOfflineForm(null); },
    showSubscriptionExpiredForm: function (link, activationCode) {
        PriradorRegister.showOfflineForm(link);
        activationCode.focus();
    },
    showStatusBar: function (html, color) {
        var bar = document.getElementById("PriradorStatusBar");
        bar.innerHTML = html;
        bar.style.backgroundColor = color;
    }
};
