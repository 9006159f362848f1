// Stand-in for Silverlight's System.Windows.Printing (PrintDocument and its events): compile-only.
namespace System.Windows.Printing
{
    public class PrintDocument
    {
        public event EventHandler<BeginPrintEventArgs> BeginPrint;
        public event EventHandler<PrintPageEventArgs> PrintPage;
        public event EventHandler<EndPrintEventArgs> EndPrint;
        /// <summary>
        /// Does nothing and raises no events; Silverlight opens a print dialog.
        /// </summary>
        public void Print(string documentName) { }
    }

    public sealed class BeginPrintEventArgs : EventArgs { }

    public sealed class EndPrintEventArgs : EventArgs
    {
        public Exception Error { get; internal set; }
    }

    public sealed class PrintPageEventArgs : EventArgs
    {
        public UIElement PageVisual { get; set; }
        public Size PrintableArea { get; internal set; }
        public bool HasMorePages { get; set; }
    }
}
