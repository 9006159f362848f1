/*
 * Describes one SMPP command: its id, display name, required connection state, whether it expects
 * a reply, and the ordered list of parameter descriptions. PduItem uses that list to build, size,
 * write and parse PDUs. The list order is the wire order, so mandatory entries must appear in the
 * sequence they are sent.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
  public class SmppCommandInfo
  {
    private string _name = string.Empty;
    private SmppCommandId _commandId;
    private SmppParameterInfoCollection _parameters;
    private SmppParameterInfoCollection _mandatoryParameterInfos;
    private SmppParameterInfoCollection _optionalParameterInfos;
    private SmppConnectionState _requiredSmppSessionState;
    private bool _hasResponse = true;
    /// <summary>
    /// The shorter overloads default the name to commandId.ToString() and HasResponse to true.
    /// </summary>
    public SmppCommandInfo(SmppCommandId commandId, SmppConnectionState requiredSmppSessionState, params SmppParameterInfo[] list)
      : this(commandId.ToString(), commandId, requiredSmppSessionState, list)
    {

    }
    public SmppCommandInfo(string Name, SmppCommandId commandId, SmppConnectionState requiredSmppSessionState, params SmppParameterInfo[] list)
      : this(Name, commandId, requiredSmppSessionState, true, list)
    {

    }
    public SmppCommandInfo(SmppCommandId commandId, SmppConnectionState requiredSmppSessionState, bool HasResponse, params SmppParameterInfo[] list)
      : this(commandId.ToString(), commandId, requiredSmppSessionState, HasResponse, list)
    {
    }
    public SmppCommandInfo(string Name, SmppCommandId commandId, SmppConnectionState requiredSmppSessionState, bool HasResponse, params SmppParameterInfo[] list)
    {
      _name = Name;
      _commandId = commandId;
      _parameters = new SmppParameterInfoCollection(list);
      _requiredSmppSessionState = requiredSmppSessionState;
      _hasResponse = HasResponse;
    }
    public string Name
    {
      get { return _name; }
    }
    public SmppCommandId Id
    {
      get { return _commandId; }
    }
    public SmppParameterInfoCollection ParameterInfos
    {
      get { return _parameters; }
    }
    /// <summary>
    /// Assumes the list starts with the four header parameters; a new collection is built on every
    /// call.
    /// </summary>
    public SmppParameterInfoCollection HeaderParameterInfos
    {
      get
      {
        return new SmppParameterInfoCollection(new SmppParameterInfo[]
                {
                    _parameters[0],
                    _parameters[1],
                    _parameters[2],
                    _parameters[3]
                });
      }
    }
    /// <summary>
    /// Built on first access by filtering the full list, then cached with the original order kept.
    /// Header entries fall into neither the optional nor the mandatory subset.
    /// </summary>
    public SmppParameterInfoCollection OptionalParameterInfos
    {
      get
      {
        if (_optionalParameterInfos == null)
        {
          _optionalParameterInfos = new SmppParameterInfoCollection();
          foreach (SmppParameterInfo current in ParameterInfos)
          {
            if (current.Type == SmppParameterType.Optional)
            {
              _optionalParameterInfos.Add(current);
            }
          }
        }
        return _optionalParameterInfos;
      }
    }
    /// <summary>
    /// Parser and the PduItem constructor walk this subset in order, so its order decides how
    /// mandatory bytes are read and seeded.
    /// </summary>
    public SmppParameterInfoCollection MandatoryParameterInfos
    {
      get
      {
        if (_mandatoryParameterInfos == null)
        {
          _mandatoryParameterInfos = new SmppParameterInfoCollection();
          foreach (SmppParameterInfo current in ParameterInfos)
          {
            if (current.Type == SmppParameterType.Mandatory)
            {
              _mandatoryParameterInfos.Add(current);
            }
          }
        }
        return _mandatoryParameterInfos;
      }
    }
    public SmppConnectionState RequiredSmppConnectionState
    {
      get { return _requiredSmppSessionState; }
    }
    public bool HasResponse
    {
      get { return _hasResponse; }
    }
  }
}
