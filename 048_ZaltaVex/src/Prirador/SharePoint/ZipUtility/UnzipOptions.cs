/*
 * Holds three flags that UnzipSettings saves and both pages read back into their checkboxes.
 */
namespace Prirador.SharePoint.ZipUtility
{
    public class UnzipOptions
    {
        public bool OF { get; set; }

        public bool RA { get; set; }

        public bool KOCMT { get; set; }
    }
}
