using System.Text;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// Request from the message centre asking this side to bind, identified by SystemId and
    /// Password.
    /// </summary>
    public class Outbind : PduItem
    {
        public Outbind() : base(SmppCommandId.Outbind) { }

        #region Structure
        /// <summary>
        /// Identifies the ESME system requesting to bind as a receiver with the SMSC.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string SystemId
        {
            get { return Parameters.GetString(SmppParameterId.SystemId); }
            set { Parameters[SmppParameterId.SystemId] = value; }
        }
        /// <summary>
        /// Password may be used by the SMSC to authenticate the ESME requesting to bind.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string Password
        {
            get { return Parameters.GetString(SmppParameterId.Password); }
            set { Parameters[SmppParameterId.Password] = value; }
        }
        #endregion
    }
}
