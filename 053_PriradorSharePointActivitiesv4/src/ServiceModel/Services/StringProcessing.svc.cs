/*
 * Exposes a licensed service operation that splits a posted string and returns the trimmed pieces.
 */
using System.Linq;
using System.ServiceModel.Activation;
using Prirador.SharePoint.Activities.v4.ServiceModel.Contracts;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.StringProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class StringProcessing : LicensedService, IStringProcessing
    {
        #region Conract Methods Impementation
       
        /// <summary>
        /// ValidatePostData runs before the fields are read; every character of SeparateSymbols is
        /// a separator, and empty pieces are removed before trimming, so "a, ,b" with "," gives
        /// "a", "", "b".
        /// </summary>
        public string[] Split(SplitRequestModel postData)
        {
            this.ValidatePostData(postData);
            return postData.SourceString.Split(postData.SeparateSymbols.ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries).Select<string, string>(str => str.Trim()).ToArray<string>();
        }
        #endregion
    }
}
