// Plainest form of the Custom Mask column's JSLink: list views show the stored value (coloured spans) as HTML.
(function () {
    var render = function (ctx) { return ctx.CurrentItem[ctx.CurrentFieldSchema.Name]; };
    if (typeof SPClientTemplates !== "undefined")
        SPClientTemplates.TemplateManager.RegisterTemplateOverrides({ Templates: { Fields: { CustomMaskField: { View: render, DisplayForm: render } } } });
})();
