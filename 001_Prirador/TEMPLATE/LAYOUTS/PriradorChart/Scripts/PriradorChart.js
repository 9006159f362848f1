// Prirador.SharePoint.Chart: calls PriradorChartWS.LoadChartData with the data source settings and
// draws the returned series with Highcharts in the HCContentId panel.
Type.registerNamespace('Prirador.SharePoint');
Prirador.SharePoint.Chart = function () { Prirador.SharePoint.Chart.initializeBase(this); };
Prirador.SharePoint.Chart.prototype = {
    set_WSPath: function (value) { this._wsPath = value; },
    set_DSSettings: function (value) { this._dsSettings = value; },
    set_ChartType: function (value) { this._chartType = value; },
    set_XATLF: function (value) { this._xatlf = value; },
    set_XAType: function (value) { this._xaType = value; },
    set_PE: function (value) { this._pe = value; },
    set_EE: function (value) { this._ee = value; },
    set_HCCS: function (value) { this._hccs = value; },
    set_ContentId: function (value) { this._contentId = value; },
    set_HCContentId: function (value) { this._hcContentId = value; },
    set_LiId: function (value) { this._liId = value; },
    LoadChart: function () {
        var self = this;
        jQuery.ajax({
            type: 'POST', url: this._wsPath + '/LoadChartData', contentType: 'application/json; charset=utf-8', dataType: 'json',
            data: Sys.Serialization.JavaScriptSerializer.serialize({ cdsConfig: this._dsSettings }),
            success: function (result) { self.Draw(result.d || result); },
            complete: function () { jQuery('#' + self._liId).hide(); }
        });
    },
    Draw: function (data) {
        var type = this._chartType == 'Pie' ? 'pie' : this._chartType == 'Bar' ? (data.BarSettings && data.BarSettings.CO == 'horizontal' ? 'bar' : 'column') : 'line';
        var axes = data.AxesSettings || [], series = [];
        for (var i = 0; i < (data.ChartData || []).length; i++) {
            var settings = data.CSS[i], points = [];
            for (var j = 0; j < data.ChartData[i].length; j++) {
                var p = data.ChartData[i][j];
                points.push(type == 'pie' ? [String(p[2] || p[0]), p[1]] : { x: p[0], y: p[1], name: p[2] });
            }
            series.push({ name: settings.SeriesLabel, color: settings.SeriesColor, data: points, dataLabels: { enabled: settings.ShowDataLabels }, marker: { enabled: settings.ShowMarker } });
        }
        var axis = function (a) { return a ? { title: { text: a.AL }, lineColor: a.AC, min: a.AAS ? null : a.AMin, max: a.AAS ? null : a.AMax, labels: { enabled: a.SAL } } : {}; };
        var options = {
            chart: { renderTo: this._hcContentId, type: type, defaultSeriesType: type, zoomType: data.CursorSettings ? 'xy' : null },
            title: { text: data.TitleSettings ? data.TitleSettings.ChartTitleText : null, align: data.TitleSettings ? data.TitleSettings.TextAlign : 'center' },
            legend: { enabled: !!data.LegendSettings },
            xAxis: jQuery.extend(axis(axes[0]), { type: this._xaType == 'datetime' ? 'datetime' : 'linear' }),
            yAxis: axis(axes[1]),
            exporting: { enabled: this._pe || this._ee },
            series: series
        };
        if (this._hccs)
            new Function('vhc_chart', 'vhc_colors', 'vhc_lang', 'vhc_legend', 'vhc_plotOptions', 'vhc_subtitle', 'vhc_title', 'vhc_tooltip', 'vhc_xAxis', 'vhc_yAxis', 'vhc_exporting', this._hccs)(
                options.chart, options.colors, options.lang, options.legend, options.plotOptions, options.subtitle, options.title, options.tooltip, options.xAxis, options.yAxis, options.exporting);
        new Highcharts.Chart(options);
    }
};
Prirador.SharePoint.Chart.registerClass('Prirador.SharePoint.Chart', Sys.Component);
