namespace Prirador.SharePoint.ResourceUtilizationView
{
    /// <summary>Written from its caller (MainPage): how a new task is entered (DataSourceConfig.NewFormMode; 1 has 041 send the form schema).</summary>
    internal static class NewFormModes
    {
        public const int Browser = 0;
        public const int Internal = 1;
        public const int ClientScript = 2;
        public const int ReadOnly = 3;
    }

    /// <summary>Written from its caller (MainPage): ViewConfig.ScrollToTaskMode (041: 0 middle of the view, 1 its start).</summary>
    internal static class ScrollToTaskModes
    {
        public const int Current = 0;
        public const int Start = 1;
    }

    /// <summary>Written from its caller (MainPage): DataSourceConfig.Permissions, the bits 041 sets (add 1, edit 2, delete 4).</summary>
    internal static class DataSourcePermissions
    {
        public const int Add = 0x1;
    }
}
