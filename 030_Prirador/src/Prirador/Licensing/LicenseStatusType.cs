/*
 * Lists five license states; Error is zero and so is the default value of the type.
 */
using System.Windows.Forms;
using System.Web.UI;
using System.Windows.Forms.Design;
using System.Runtime.Remoting.Messaging;
using System.Resources;

namespace Prirador.Licensing
{
    internal enum LicenseStatusType { Error, Trial, Locked, Unlocked, Activated }
}
