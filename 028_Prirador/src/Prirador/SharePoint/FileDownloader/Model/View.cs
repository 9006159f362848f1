/*
 * Data contract exposing a SharePoint view's title and GUID as name and id; the SPView constructor
 * logs the view first, and the parameterless one leaves both values null.
 */
using System.Runtime.Serialization;
using Microsoft.SharePoint;
using Prirador.SharePoint.FileDownloader.Helpers;

namespace Prirador.SharePoint.FileDownloader.Model
{
    [DataContract]
    public class View
    {
        public View(SPView view)
        {
            Logger.Log(view, "View");
            this.Name = view.Title;
            this.ID = view.ID.ToString();
        }

        public View()
        {
        }

        #region Properties

        [DataMember(Name = "id")]
        public string ID { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        #endregion
    }
}
