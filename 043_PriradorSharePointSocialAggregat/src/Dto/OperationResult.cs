/*
 * Reports an operation's outcome as an error flag, an error code and message, and three free-form
 * string parameters.
 */
using System;

namespace Prirador.SharePoint.SocialAggregator.Dto
{
    public class OperationResult
    {
        public OperationResult() { }
        /// <summary>
        /// Defaults to false, and the string fields default to null, so a freshly constructed
        /// result reads as success with no code, message or parameters.
        /// </summary>
        public bool IsError
        {
            get { return _IsError; }
            set { _IsError = value; }
        }

        private Boolean _IsError;
        public string ErrorCode
        {
            get { return _ErrorCode; }
            set { _ErrorCode = value; }
        }
        private string _ErrorCode;
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; }
        }
        private string _ErrorMessage;

        public string Param1
        {
            get { return _Param1; }
            set { _Param1 = value; }
        }
        private string _Param1;
        public string Param2
        {
            get { return _Param2; }
            set { _Param2 = value; }
        }
        private string _Param2;
        public string Param3
        {
            get { return _Param3; }
            set { _Param3 = value; }
        }
        private string _Param3;
    }
}
