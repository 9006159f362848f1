/*
 * Pairs a message type with a monitor status as event data. The values come either from the
 * two-argument constructor or later through the read-write properties.
 */
using System;



namespace ZaltaVex.Licensing.v3

{



 #region Support Classes



 internal class FailureEventArgs : EventArgs

 {
  private MessageType m_Command;



  private MonitorStatus m_Status;



  public FailureEventArgs()

  {

  }



  public FailureEventArgs(MessageType command, MonitorStatus status)

  {

   this.m_Command = command;

   this.m_Status  = status;

  }



  public MessageType Command

  {

   get { return m_Command; }

   set { this.m_Command = value; }

  }



  public MonitorStatus Status

  {

   get { return m_Status; }

   set { this.m_Status = value; }

  }

 }



 #endregion



}
