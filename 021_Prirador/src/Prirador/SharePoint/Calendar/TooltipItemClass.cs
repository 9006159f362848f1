/*
 * Holds one name and value pair with two flags that mark the value as a picture or an attachment.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.SharePoint;
using Newtonsoft.Json;
using System.Globalization;
using System.Security.Principal;
using System.Web;
using System.Web.Caching;
using System.Windows.Forms;

namespace Prirador.SharePoint.Calendar
{
    public class TooltipItemClass
    {
        public string Name;
        public string Value;
        public bool IsPicture;
        public bool IsAttachment;
        /// <summary>
        /// Leaves both strings null and both flags false, so the caller must set the fields itself.
        /// </summary>
        public TooltipItemClass() { }

        /// <summary>
        /// Takes isAttachment before isPicture, the reverse of the field order, so swapped
        /// arguments still compile.
        /// </summary>
        public TooltipItemClass(string name, string value, bool isAttachment, bool isPicture)
        {
            Name = name;
            Value = value;
            IsAttachment = isAttachment;
            IsPicture = isPicture;
        }

    }
}
