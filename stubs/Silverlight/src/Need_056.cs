// Stand-in for the Silverlight members the Gantt View client (056) calls that WPF lacks: the arguments of
// Application.UnhandledException (056's App raises them from WPF's DispatcherUnhandledException). Compile-only.
namespace System.Windows
{
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled) { ExceptionObject = ex; Handled = handled; }
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }
}
