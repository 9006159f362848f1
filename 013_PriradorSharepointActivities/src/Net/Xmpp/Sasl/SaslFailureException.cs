/*
 * Exception for a failed SASL exchange that records the SaslErrorCondition alongside the usual
 * message and inner exception.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.Sasl {

  [Serializable]
  public class SaslFailureException : XmppException {

    public SaslFailureException(SaslErrorCondition condition)
      : base() {
      this.Condition = condition;
    }

    public SaslFailureException(SaslErrorCondition condition, string message)
      : base(message) {
      this.Condition = condition;
    }

    public SaslFailureException(SaslErrorCondition condition,
        string message, Exception ex)
      : base(message, ex) {
      this.Condition = condition;
    }

    protected SaslFailureException(System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
      : base(info, context) {
    }

    /// <summary>
    /// Assigned only by the constructors that take a condition.
    /// </summary>
    public SaslErrorCondition Condition { get; private set; }
  }
}
