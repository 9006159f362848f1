using System.Linq;

namespace Prirador.SharePoint.FileUploader
{
    public class UnzipFieldValue
    {
        /// <value>The unzip arhcive.</value>
        public bool UnzipArchive { get; set; }
        /// <value>The unzip overwrite.</value>
        public bool UnzipOverwrite { get; set; }


        /// <value>The unzip delete archive flag.</value>
        public bool UnzipDeleteArchive { get; set; }


        /// <value>The unzip keep date time.</value>
        public bool UnzipKeepDateTime { get; set; }


        /// <value>The password to open archive.</value>
        public string Password { get; set; }



        /// <summary>
        /// Writes the fields in a fixed order joined by ";#"; anything that splits this string
        /// relies on that order. Flags print as "True" or "False", and a null Password ends the
        /// string with an empty last part.
        /// </summary>
        public override string ToString()
        {
            return string.Join(";#", UnzipArchive, UnzipOverwrite, UnzipDeleteArchive, UnzipKeepDateTime, Password);
        }
    }
}
