using System;
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.StringProcessing.Request
{
    /// <summary>
    /// Request model for splitting a string into array by separate symbols
    /// </summary>
    [DataContract]
    public class SplitRequestModel :IRequestData
    {
        /// <summary>
        /// Source string
        /// </summary>
        [DataMember(Name = "source_string")]
        public String SourceString { get; set; }

        /// <summary>
        /// Symbols which are used to split the source string on
        /// </summary>
        [DataMember(Name = "separate_symbols")]
        public String SeparateSymbols { get; set; }

        /// <summary>
        /// Model validation
        /// </summary>
        public void Validate()
        {
            // Both values are required. They are cleaned only after the checks, so the checks see
            // them as received.
            Validation.NotNullOrEmpty(SourceString, "SourceString");
            Validation.NotNullOrEmpty(SeparateSymbols, "SeparateSymbols");

            SourceString = Validation.ClearString(SourceString);
            SeparateSymbols = Validation.ClearString(SeparateSymbols);
        }
    }
}
