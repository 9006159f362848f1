/*
 * Describes a conversion task that takes an InfoPath form as input and produces PDF, through its
 * two overridden string properties.
 */
using Prirador.SharePoint.Activities.v4.Converting;

namespace Prirador.SharePoint.Activities.v4.InfoPath.Converting.Model {
    internal class InfoPathConvertTask : ConvertTask {
        internal override string OutputResult {
            get {
                return "PDF";
            }
        }

        internal override string InputValue {
            get {
                return "InfoPath";
            }
        }
    }

}
