// Plainest form of the selectors' script: fills each lookup selector (select[prirador]) with the options
// SelectorUtilityService.aspx answers ("Title::<option ...>"), reloads a dependent one when its parent
// (attrParent = the parent column's title) changes, and keeps the chosen values in the hidden field
// next to it ("Title::id#;text", one "::id#;text" per value for the multi-value picker).
function priradorService(title, parentValue) {
    var id = (/[?&]ID=(\d+)/i.exec(location.search) || [])[1] || '';
    return '/_layouts/Prirador.Cross-SiteLookupSelector/SelectorUtilityService.aspx?ListId=' + encodeURIComponent(priradorCurrentListId) +
        '&FieldName=' + encodeURIComponent(title) + '&ParentFieldValue=' + encodeURIComponent(parentValue || '') + '&ItemId=' + id;
}

function priradorHidden(select) {
    var box = select.parentNode;
    while (box && !box.querySelector('input[type=hidden]')) box = box.parentNode;
    return box ? box.querySelector('input[type=hidden]') : null;
}

function priradorSave(select) {
    var title = select.getAttribute('title'), multi = select.getAttribute('prirador') == 'multiselector';
    var source = multi ? document.querySelector('select[vcltarget="' + title + '"]') : select;
    var value = title;
    for (var i = 0; i < source.options.length; i++)
        if (multi || source.options[i].selected) value += '::' + source.options[i].value + '#;' + source.options[i].text;
    priradorHidden(select).value = value;
}

function priradorLoad(select, parentValue) {
    var request = new XMLHttpRequest();
    request.open('GET', priradorService(select.getAttribute('title'), parentValue), true);
    request.onload = function () {
        select.innerHTML = request.responseText.substring(request.responseText.indexOf('::') + 2);
        if (select.getAttribute('prirador') == 'selector') priradorSave(select);
    };
    request.send();
}

function priradorMove(from, to) {
    for (var i = from.options.length - 1; i >= 0; i--)
        if (from.options[i].selected) to.appendChild(from.options[i]);
}

function NewSetDropDownEvent() {
    var selects = document.querySelectorAll('select[prirador]');
    for (var i = 0; i < selects.length; i++) (function (select) {
        var title = select.getAttribute('title'), parentTitle = select.getAttribute('attrParent');
        var parent = parentTitle ? document.querySelector('select[prirador][title="' + parentTitle + '"]') : null;
        select.onchange = function () { if (select.getAttribute('prirador') == 'selector') priradorSave(select); };
        if (parent) parent.addEventListener('change', function () { priradorLoad(select, parent.value); });
        if (select.getAttribute('prirador') == 'multiselector') {
            var target = document.querySelector('select[vcltarget="' + title + '"]');
            document.querySelector('[vclBtnAdd="' + title + '"]').onclick = function () { priradorMove(select, target); priradorSave(select); };
            document.querySelector('[vclBtnRemove="' + title + '"]').onclick = function () { priradorMove(target, select); priradorSave(select); };
        }
        priradorLoad(select, parent ? parent.value : '');
    })(selects[i]);
}
