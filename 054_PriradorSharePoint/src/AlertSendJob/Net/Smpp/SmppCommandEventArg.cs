/*
 * Event data that pairs a request PDU with its response. The parameterless constructor leaves both
 * null, and neither can be changed after construction.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
  public class SmppCommandEventArg : EventArgs
  {
    private PduItem eventRequest;
    private PduItem eventResponse;
    public SmppCommandEventArg()
    {

    }
    public SmppCommandEventArg(PduItem request, PduItem response)
    {
      eventRequest = request;
      eventResponse = response;
    }
    public PduItem SmppRequest
    {
      get { return eventRequest; }
    }
    public PduItem SmppResponse
    {
      get { return eventResponse; }
    }
  }
}
