/*
 * Handler signature receiving the raising SmppConnection and its state event argument.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    public delegate void SmppStateEventHandler(SmppConnection sender, SmppStateEventArg arg);
}
