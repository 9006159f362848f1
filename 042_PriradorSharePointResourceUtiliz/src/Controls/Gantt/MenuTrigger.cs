namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    /// <summary>Written from its callers (GanttChartRows, GanttDependenciesControl, MainPage): what a context menu opens on.</summary>
    public enum MenuTrigger
    {
        Row,
        ContextMenu,
        Dependency
    }

    /// <summary>Written from its callers (TimeScaleHeaderDefinition, MainPage): a header row's label for a time.</summary>
    internal delegate void TimeScaleHeaderTextHandler(object sender, TimeLabelEventArgs e);

    /// <summary>Written from its callers (TimeScaleHeaderDefinition, MainPage): a header row's own interval starts.</summary>
    internal delegate void TimeScaleIntervalsHandler(object sender, ViewRangeEventArgs e);
}
