using System;
using System.Collections;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// Some common functionality shared across the library.
	/// </summary>
	public static class XmppElementUtil
	{
		/// <summary>
		/// Hashtable mapping a StanzaErrorCondition to the corresponding
		/// stanza error type.
		/// </summary>
		private static Hashtable stanzaErrorTypes;
		
		/// <summary>
		/// Hashtable mapping a stanza error type string to its corresponding
		/// StanzaErrorType value.
		/// </summary>
		private static Hashtable stanzaErrorTypeReverse;
		
		/// <summary>
		/// Hashtable mapping a StanzaErrorCondition value to its corresponding
		/// string in the stanzas.
		/// </summary>
		private static Hashtable stanzaConditions;
		
		/// <summary>
		/// Hashtable mapping a stanza error condition to its corresponding
		/// StanzaErrorCondition value.
		/// </summary>
		private static Hashtable stanzaConditionReverse;
		
		/// <summary>
		/// Hashtable mapping a StanzaErrorCondition to its corresponding
		/// legacy error code.
		/// </summary>
		private static Hashtable legacyErrorCodes;
		
		/// <summary>
		/// Hashtable mapping a XmppStreamErrorCondition to its corresponding
		/// string in the streams.
		/// </summary>
		private static Hashtable streamConditions;
		
		/// <summary>
		/// Hashtable mapping a stream error condition to its corresponding
		/// StanzaErrorCondition value.
		/// </summary>
		private static Hashtable streamConditionReverse;
		
		/// <summary>
		/// Hashtable mapping a MessageType to its corresponding string in
		/// the stanzas.
		/// </summary>
		private static Hashtable messageTypeStrings;
		
		/// <summary>
		/// Hashtable mapping a message type string to its corresponding
		/// MessageType value.
		/// </summary>
		private static Hashtable messageTypeReverse;	
	
		/// <summary>
		/// Hashtable mapping a PresenceType to its corresponding string in
		/// the stanzas.
		/// </summary>
		private static Hashtable presenceTypeStrings;
		
		/// <summary>
		/// Hashtable mapping a presence type to its corresponding
		/// PresenceType value.
		/// </summary>
		private static Hashtable presenceTypeReverse;	
		
		/// <summary>
		/// Hashtable mapping a IqRoster.SubscriptionType to its corresponding
		/// string in the stanzas.
		/// </summary>
		private static Hashtable subscriptionTypeStrings;
		
		/// <summary>
		/// Hashtable mapping a subscription type to its corresponding
		/// IqRoster.SubscriptionType value.
		/// </summary>
		private static Hashtable subscriptionTypeReverse;				
		
		/// <summary>
		/// Static constructor of the XmppElementUtil class.
		/// </summary>
		static XmppElementUtil()
		{
			// Every table is built once here, before any member of the class is used, and is only
			// read afterwards. Hashtable allows many readers at once as long as nothing writes, so
			// the lookups below need no locking.
			stanzaErrorTypes = new Hashtable();
			stanzaConditions = new Hashtable();
			stanzaConditionReverse = new Hashtable();
			legacyErrorCodes = new Hashtable();
			streamConditions = new Hashtable();
			messageTypeStrings = new Hashtable();
			presenceTypeStrings = new Hashtable();
			presenceTypeReverse = new Hashtable();
			subscriptionTypeStrings = new Hashtable();
			subscriptionTypeReverse = new Hashtable();
			
			stanzaErrorTypeReverse = new Hashtable();
			streamConditionReverse = new Hashtable();
			messageTypeReverse = new Hashtable();
			
			// initialize stanzaErrorTypeReverse
			stanzaErrorTypeReverse.Add("auth", StanzaErrorType.Auth);
			stanzaErrorTypeReverse.Add("cancel", StanzaErrorType.Cancel);
			stanzaErrorTypeReverse.Add("continue", StanzaErrorType.Continue);
			stanzaErrorTypeReverse.Add("modify", StanzaErrorType.Modify);
			stanzaErrorTypeReverse.Add("wait", StanzaErrorType.Wait);
			
			// initialize the error type strings in stanzaErrorTypeReverse
			stanzaErrorTypeReverse.Add(StanzaErrorType.Auth, "auth");
			stanzaErrorTypeReverse.Add(StanzaErrorType.Cancel, "cancel");
			stanzaErrorTypeReverse.Add(StanzaErrorType.Continue, "continue");
			stanzaErrorTypeReverse.Add(StanzaErrorType.Modify, "modify");
			stanzaErrorTypeReverse.Add(StanzaErrorType.Wait, "wait");
			
			// initialize stanzaConditions
			stanzaConditions.Add(StanzaErrorCondition.BadRequest, "bad-request");
			stanzaConditions.Add(StanzaErrorCondition.Conflict, "conflict");
			stanzaConditions.Add(StanzaErrorCondition.FeatureNotImplemented, "feature-not-implemented");
			stanzaConditions.Add(StanzaErrorCondition.Forbidden, "forbidden");
			stanzaConditions.Add(StanzaErrorCondition.Gone, "gone");
			stanzaConditions.Add(StanzaErrorCondition.InternalServerError, "internal-server-error");
			stanzaConditions.Add(StanzaErrorCondition.ItemNotFound, "item-not-found");
			stanzaConditions.Add(StanzaErrorCondition.JidMalformed, "jid-malformed");
			stanzaConditions.Add(StanzaErrorCondition.NotAcceptable, "not-acceptable");
			stanzaConditions.Add(StanzaErrorCondition.NotAllowed, "not-allowed");
			stanzaConditions.Add(StanzaErrorCondition.NotAuthorized, "not-authorized");
			stanzaConditions.Add(StanzaErrorCondition.PaymentRequired, "payment-required");
			stanzaConditions.Add(StanzaErrorCondition.RecipientUnavailable, "recipient-unavailable");
			stanzaConditions.Add(StanzaErrorCondition.Redirect, "redirect");
			stanzaConditions.Add(StanzaErrorCondition.RegistrationRequired, "registration-required");
			stanzaConditions.Add(StanzaErrorCondition.RemoteServerNotFound, "remote-server-not-found");
			stanzaConditions.Add(StanzaErrorCondition.RemoteServerTimeout, "remote-server-timeout");
			stanzaConditions.Add(StanzaErrorCondition.ResourceConstraint, "resource-constraint");
			stanzaConditions.Add(StanzaErrorCondition.ServiceUnavailable, "service-unavailable");
			stanzaConditions.Add(StanzaErrorCondition.SubscriptionRequired, "subscription-required");
			stanzaConditions.Add(StanzaErrorCondition.UndefinedCondition, "undefined-condition");
			stanzaConditions.Add(StanzaErrorCondition.UnexpectedRequest, "unexpected-request");
			// Reverse lookups are keyed by the element's local name exactly as it appears on the
			// wire. Hashtable string keys are compared case-sensitively, so "Conflict" would not
			// be found.
			stanzaConditionReverse.Add("bad-request", StanzaErrorCondition.BadRequest);
			stanzaConditionReverse.Add("conflict", StanzaErrorCondition.Conflict);
			stanzaConditionReverse.Add("feature-not-implemented", StanzaErrorCondition.FeatureNotImplemented);
			stanzaConditionReverse.Add("forbidden", StanzaErrorCondition.Forbidden);
			stanzaConditionReverse.Add("gone", StanzaErrorCondition.Gone);
			stanzaConditionReverse.Add("internal-server-error", StanzaErrorCondition.InternalServerError);
			stanzaConditionReverse.Add("item-not-found", StanzaErrorCondition.ItemNotFound);
			stanzaConditionReverse.Add("jid-malformed", StanzaErrorCondition.JidMalformed);
			stanzaConditionReverse.Add("not-acceptable", StanzaErrorCondition.NotAcceptable);
			stanzaConditionReverse.Add("not-allowed", StanzaErrorCondition.NotAllowed);
			stanzaConditionReverse.Add("not-authorized", StanzaErrorCondition.NotAuthorized);
			stanzaConditionReverse.Add("payment-required", StanzaErrorCondition.PaymentRequired);
			stanzaConditionReverse.Add("recipient-unavailable", StanzaErrorCondition.RecipientUnavailable);
			stanzaConditionReverse.Add("redirect", StanzaErrorCondition.Redirect);
			stanzaConditionReverse.Add("registration-required", StanzaErrorCondition.RegistrationRequired);
			stanzaConditionReverse.Add("remote-server-not-found", StanzaErrorCondition.RemoteServerNotFound);
			stanzaConditionReverse.Add("remote-server-timeout", StanzaErrorCondition.RemoteServerTimeout);
			stanzaConditionReverse.Add("resource-constraint", StanzaErrorCondition.ResourceConstraint);
			stanzaConditionReverse.Add("service-unavailable", StanzaErrorCondition.ServiceUnavailable);
			stanzaConditionReverse.Add("subscription-required", StanzaErrorCondition.SubscriptionRequired);
			stanzaConditionReverse.Add("undefined-condition", StanzaErrorCondition.UndefinedCondition);
			stanzaConditionReverse.Add("unexpected-request", StanzaErrorCondition.UnexpectedRequest);
			
			// initialize stanzaErrorTypes
			stanzaErrorTypes.Add(StanzaErrorCondition.BadRequest, StanzaErrorType.Modify);
			stanzaErrorTypes.Add(StanzaErrorCondition.Conflict, StanzaErrorType.Cancel);
			stanzaErrorTypes.Add(StanzaErrorCondition.FeatureNotImplemented, StanzaErrorType.Cancel);
			stanzaErrorTypes.Add(StanzaErrorCondition.Forbidden, StanzaErrorType.Auth);
			stanzaErrorTypes.Add(StanzaErrorCondition.Gone, StanzaErrorType.Modify);
			stanzaErrorTypes.Add(StanzaErrorCondition.InternalServerError, StanzaErrorType.Wait);
			stanzaErrorTypes.Add(StanzaErrorCondition.ItemNotFound, StanzaErrorType.Cancel);
			stanzaErrorTypes.Add(StanzaErrorCondition.JidMalformed, StanzaErrorType.Modify);
			stanzaErrorTypes.Add(StanzaErrorCondition.NotAcceptable, StanzaErrorType.Modify);
			stanzaErrorTypes.Add(StanzaErrorCondition.NotAllowed, StanzaErrorType.Cancel);
			stanzaErrorTypes.Add(StanzaErrorCondition.NotAuthorized, StanzaErrorType.Auth);
			stanzaErrorTypes.Add(StanzaErrorCondition.PaymentRequired, StanzaErrorType.Auth);
			stanzaErrorTypes.Add(StanzaErrorCondition.RecipientUnavailable, StanzaErrorType.Wait);
			stanzaErrorTypes.Add(StanzaErrorCondition.Redirect, StanzaErrorType.Modify);
			stanzaErrorTypes.Add(StanzaErrorCondition.RegistrationRequired, StanzaErrorType.Auth);
			stanzaErrorTypes.Add(StanzaErrorCondition.RemoteServerNotFound, StanzaErrorType.Cancel);
			stanzaErrorTypes.Add(StanzaErrorCondition.RemoteServerTimeout, StanzaErrorType.Wait);
			stanzaErrorTypes.Add(StanzaErrorCondition.ResourceConstraint, StanzaErrorType.Wait);
			stanzaErrorTypes.Add(StanzaErrorCondition.ServiceUnavailable, StanzaErrorType.Cancel);
			stanzaErrorTypes.Add(StanzaErrorCondition.SubscriptionRequired, StanzaErrorType.Auth);
			stanzaErrorTypes.Add(StanzaErrorCondition.UnexpectedRequest, StanzaErrorType.Wait);
			
			// initialize legacyErrorCodes
			legacyErrorCodes.Add(StanzaErrorCondition.BadRequest, 400);
			legacyErrorCodes.Add(StanzaErrorCondition.Conflict, 409);
			legacyErrorCodes.Add(StanzaErrorCondition.FeatureNotImplemented, 501);
			legacyErrorCodes.Add(StanzaErrorCondition.Forbidden, 403);
			legacyErrorCodes.Add(StanzaErrorCondition.Gone, 302);
			legacyErrorCodes.Add(StanzaErrorCondition.InternalServerError, 500);
			legacyErrorCodes.Add(StanzaErrorCondition.ItemNotFound, 404);
			legacyErrorCodes.Add(StanzaErrorCondition.JidMalformed, 400);
			legacyErrorCodes.Add(StanzaErrorCondition.NotAcceptable, 406);
			legacyErrorCodes.Add(StanzaErrorCondition.NotAllowed, 405);
			legacyErrorCodes.Add(StanzaErrorCondition.NotAuthorized, 401);
			legacyErrorCodes.Add(StanzaErrorCondition.PaymentRequired, 402);
			legacyErrorCodes.Add(StanzaErrorCondition.RecipientUnavailable, 404);
			legacyErrorCodes.Add(StanzaErrorCondition.Redirect, 302);
			legacyErrorCodes.Add(StanzaErrorCondition.RegistrationRequired, 407);
			legacyErrorCodes.Add(StanzaErrorCondition.RemoteServerNotFound, 404);
			legacyErrorCodes.Add(StanzaErrorCondition.RemoteServerTimeout, 504);
			legacyErrorCodes.Add(StanzaErrorCondition.ResourceConstraint, 500);
			legacyErrorCodes.Add(StanzaErrorCondition.ServiceUnavailable, 503);
			legacyErrorCodes.Add(StanzaErrorCondition.SubscriptionRequired, 407);			
			legacyErrorCodes.Add(StanzaErrorCondition.UndefinedCondition, 500);
			legacyErrorCodes.Add(StanzaErrorCondition.UnexpectedRequest, 400);			
			
			// initialize streamConditions
			streamConditions.Add(XmppStreamErrorCondition.BadFormat, "bad-format");
			streamConditions.Add(XmppStreamErrorCondition.BadNamespacePrefix, "bad-namespace-prefix");
			streamConditions.Add(XmppStreamErrorCondition.Conflict, "conflict");
			streamConditions.Add(XmppStreamErrorCondition.ConnectionTimeout, "connection-timeout");
			streamConditions.Add(XmppStreamErrorCondition.HostGone, "host-gone");
			streamConditions.Add(XmppStreamErrorCondition.HostUnknown, "host-unknown");
			streamConditions.Add(XmppStreamErrorCondition.ImproperAddressing, "improper-addressing");
			streamConditions.Add(XmppStreamErrorCondition.InternalServerError, "internal-server-error");
			streamConditions.Add(XmppStreamErrorCondition.InvalidFrom, "invalid-from");
			streamConditions.Add(XmppStreamErrorCondition.InvalidId, "invalid-id");
			streamConditions.Add(XmppStreamErrorCondition.InvalidNamespace, "invalid-namespace");
			streamConditions.Add(XmppStreamErrorCondition.InvalidXml, "invalid-xml");
			streamConditions.Add(XmppStreamErrorCondition.NotAuthorized, "not-authorized");
			streamConditions.Add(XmppStreamErrorCondition.PolicyViolation, "policy-violation");
			streamConditions.Add(XmppStreamErrorCondition.RemoteConnectionFailed, "remote-connection-failed");
			streamConditions.Add(XmppStreamErrorCondition.ResourceConstraint, "resource-constraint");
			streamConditions.Add(XmppStreamErrorCondition.RestrictedXml, "restricted-xml");
			streamConditions.Add(XmppStreamErrorCondition.SeeOtherHost, "see-other-host");
			streamConditions.Add(XmppStreamErrorCondition.SystemShutdown, "system-shutdown");
			streamConditions.Add(XmppStreamErrorCondition.UndefinedCondition, "undefined-condition");
			streamConditions.Add(XmppStreamErrorCondition.UnsupportedEncoding, "unsupported-encoding");
			streamConditions.Add(XmppStreamErrorCondition.UnsupportedStanzaType, "unsupported-stanza-type");
			streamConditions.Add(XmppStreamErrorCondition.UnsupportedVersion, "unsupported-version");
			streamConditions.Add(XmppStreamErrorCondition.XmlNotWellFormed, "xml-not-well-formed");
			streamConditionReverse.Add("bad-format", XmppStreamErrorCondition.BadFormat);
			streamConditionReverse.Add("bad-namespace-prefix", XmppStreamErrorCondition.BadNamespacePrefix);
			streamConditionReverse.Add("conflict", XmppStreamErrorCondition.Conflict);
			streamConditionReverse.Add("connection-timeout", XmppStreamErrorCondition.ConnectionTimeout);
			streamConditionReverse.Add("host-gone", XmppStreamErrorCondition.HostGone);
			streamConditionReverse.Add("host-unknown", XmppStreamErrorCondition.HostUnknown);
			streamConditionReverse.Add("improper-addressing", XmppStreamErrorCondition.ImproperAddressing);
			streamConditionReverse.Add("internal-server-error", XmppStreamErrorCondition.InternalServerError);
			streamConditionReverse.Add("invalid-from", XmppStreamErrorCondition.InvalidFrom);
			streamConditionReverse.Add("invalid-id", XmppStreamErrorCondition.InvalidId);
			streamConditionReverse.Add("invalid-namespace", XmppStreamErrorCondition.InvalidNamespace);
			streamConditionReverse.Add("invalid-xml", XmppStreamErrorCondition.InvalidXml);
			streamConditionReverse.Add("not-authorized", XmppStreamErrorCondition.NotAuthorized);
			streamConditionReverse.Add("policy-violation", XmppStreamErrorCondition.PolicyViolation);
			streamConditionReverse.Add("remote-connection-failed", XmppStreamErrorCondition.RemoteConnectionFailed);
			streamConditionReverse.Add("resource-constraint", XmppStreamErrorCondition.ResourceConstraint);
			streamConditionReverse.Add("restricted-xml", XmppStreamErrorCondition.RestrictedXml);
			streamConditionReverse.Add("see-other-host", XmppStreamErrorCondition.SeeOtherHost);
			streamConditionReverse.Add("system-shutdown", XmppStreamErrorCondition.SystemShutdown);
			streamConditionReverse.Add("undefined-condition", XmppStreamErrorCondition.UndefinedCondition);
			streamConditionReverse.Add("unsupported-encoding", XmppStreamErrorCondition.UnsupportedEncoding);
			streamConditionReverse.Add("unsupported-stanza-type", XmppStreamErrorCondition.UnsupportedStanzaType);
			streamConditionReverse.Add("unsupported-version", XmppStreamErrorCondition.UnsupportedVersion);
			streamConditionReverse.Add("xml-not-well-formed", XmppStreamErrorCondition.XmlNotWellFormed);
			
			// initialize messageTypeStrings
			messageTypeStrings.Add(MessageType.Chat, "chat");
			messageTypeStrings.Add(MessageType.Error, "error");
			messageTypeStrings.Add(MessageType.GroupChat, "groupchat");
			messageTypeStrings.Add(MessageType.Headline, "headline");
			messageTypeStrings.Add(MessageType.Normal, "normal");
			messageTypeReverse.Add("chat", MessageType.Chat);
			messageTypeReverse.Add("error", MessageType.Error);
			messageTypeReverse.Add("groupchat", MessageType.GroupChat);
			messageTypeReverse.Add("headline", MessageType.Headline);
			messageTypeReverse.Add("normal", MessageType.Normal);
			
			// initialize presenceTypeStrings
			presenceTypeReverse.Add("unavailable", PresenceType.Unavailable);
			presenceTypeReverse.Add("subscribe", PresenceType.Subscribe);
			presenceTypeReverse.Add("subscribed", PresenceType.Subscribed);
			presenceTypeReverse.Add("unsubscribe", PresenceType.Unsubscribe);
			presenceTypeReverse.Add("unsubscribed", PresenceType.Unsubscribed);
			presenceTypeReverse.Add("probe", PresenceType.Probe);
			presenceTypeReverse.Add("error", PresenceType.Error);
			presenceTypeStrings.Add(PresenceType.Unavailable, "unavailable");
			presenceTypeStrings.Add(PresenceType.Subscribe, "subscribe");
			presenceTypeStrings.Add(PresenceType.Subscribed, "subscribed");
			presenceTypeStrings.Add(PresenceType.Unsubscribe, "unsubscribe");
			presenceTypeStrings.Add(PresenceType.Unsubscribed, "unsubscribed");
			presenceTypeStrings.Add(PresenceType.Probe, "probe");
			presenceTypeStrings.Add(PresenceType.Error, "error");
			
			// initialize subscriptionTypeStrings
			subscriptionTypeStrings.Add(IqRoster.SubscriptionType.None, "none");
			subscriptionTypeStrings.Add(IqRoster.SubscriptionType.To, "to");
			subscriptionTypeStrings.Add(IqRoster.SubscriptionType.From, "from");
			subscriptionTypeStrings.Add(IqRoster.SubscriptionType.Both, "both");
			subscriptionTypeStrings.Add(IqRoster.SubscriptionType.Remove, "remove");
			subscriptionTypeReverse.Add("none", IqRoster.SubscriptionType.None);
			subscriptionTypeReverse.Add("to", IqRoster.SubscriptionType.To);
			subscriptionTypeReverse.Add("from", IqRoster.SubscriptionType.From);
			subscriptionTypeReverse.Add("both", IqRoster.SubscriptionType.Both);
			subscriptionTypeReverse.Add("remove", IqRoster.SubscriptionType.Remove);
			
		}

		// ---
		// Error types
		// ---

		/// <summary>
		/// Gets the string corresponding to the given error type.
		/// </summary>
		/// <param name="type">
		/// The error type to get the string for.
		/// </param>
		/// <returns>
		/// A System.String containing the string representation of the error
		/// type in an error stanza.
		/// </returns>
		public static string GetString(StanzaErrorType type)
		{
			// A type with no entry makes the Hashtable return null, and the cast then yields null
			// rather than throwing.
			return (string)stanzaErrorTypeReverse[type];
		}

		/// <summary>
		/// Checks if the given error type can be converted to a string.
		/// </summary>
		/// <param name="type">The error type to check.</param>
		public static bool CanGetString(StanzaErrorType type)
		{
			return stanzaErrorTypeReverse.ContainsKey(type);
		}

		/// <summary>
		/// Gets the error type corresponding to the xml string output.
		/// </summary>
		/// <param name="str">The string to convert.</param>
		/// <returns>A XmppStreamErrorType.ErrorType variable.</returns>
		public static StanzaErrorType GetStanzaErrorType(string str)
		{
			// Unboxing null to an enum throws NullReferenceException, so an unknown string fails
			// here. Call CanGetStanzaErrorType(string) first when the input comes off the wire. A
			// null key makes Hashtable throw ArgumentNullException.
			return (StanzaErrorType)stanzaErrorTypeReverse[str];
		}

		/// <summary>
		/// Checks if the given string can be converted to a stanza error type.
		/// </summary>
		/// <param name="str">The string to check.</param>
		public static bool CanGetStanzaErrorType(string str)
		{
			// A null str makes ContainsKey throw ArgumentNullException rather than return false.
			return stanzaErrorTypeReverse.ContainsKey(str);
		}

		
		// ---
		// Error conditions
		// ---

		/// <summary>
		/// Gets the string corresponding to the given error condition.
		/// </summary>
		/// <param name="condition">
		/// The error condition to get the string for.
		/// </param>
		/// <returns>
		/// A System.String containing the string representation of the error
		/// condition in an error stanza.
		/// </returns>
		public static string GetString(StanzaErrorCondition condition)
		{
			// Returns null for a condition that is not in the table.
			return (string)stanzaConditions[condition];
		}

		/// <summary>
		/// Checks if the given error condition can be converted to a string.
		/// </summary>
		/// <param name="condition">The error condition to check.</param>
		public static bool CanGetString(StanzaErrorCondition condition)
		{
			return stanzaConditions.ContainsKey(condition);
		}

		/// <summary>
		/// Gets the error condition corresponding to the given string output.
		/// </summary>
		/// <param name="str">
		/// The string to convert.
		/// </param>
		/// <returns>
		/// A XmppStreamErrorType.Condition variable.
		/// </returns>
		public static StanzaErrorCondition GetStanzaErrorCondition(string str)
		{
			// An unknown string throws NullReferenceException on unboxing, so check with
			// CanGetStanzaErrorCondition first.
			return (StanzaErrorCondition)stanzaConditionReverse[str];
		}

		/// <summary>
		/// Checks if the given string can be converted to a stanza error
		/// condition.
		/// </summary>
		/// <param name="str">The string to check.</param>
		public static bool CanGetStanzaErrorCondition(string str)
		{
			return stanzaConditionReverse.ContainsKey(str);
		}

		/// <summary>
		/// Gets the legacy error code corresponding to the given error
		/// condition.
		/// </summary>
		/// <param name="condition">The error condition to get the code for.
		/// </param>
		/// <returns>
		/// An integer containing the legacy error code for an error
		/// condition.
		/// </returns>
		public static int GetLegacyErrorCode(StanzaErrorCondition condition)
		{
			// Unboxing throws NullReferenceException for a condition with no code. Every condition
			// listed in the constructor has one, including UndefinedCondition, which gives 500.
			return (int)legacyErrorCodes[condition];
		}

		/// <summary>
		/// Checks if the legacy error condition for a given error
		/// condition exists.
		/// </summary>
		/// <param name="condition">The error condition to check.</param>
		public static bool CanGetLegacyErrorCode(StanzaErrorCondition condition)
		{
			return legacyErrorCodes.ContainsKey(condition);
		}

		/// <summary>
		/// Checks if the given StanzaErrorCondition can be converted to a
		/// stanza error type.
		/// </summary>
		/// <param name="condition">The error condition to check.</param>
		public static bool CanGetStanzaErrorType(StanzaErrorCondition condition)
		{
			// Returns false for UndefinedCondition, because that is the one condition given no
			// type.
			return stanzaErrorTypes.ContainsKey(condition);
		}
		
		/// <summary>
		/// Gets a stanza error type for a given stanza error condition.
		/// </summary>
		/// <param name="condition">
		/// The stanza error condition.
		/// </param>
		/// <returns>
		/// A Prirador.SharePoint.AlertSendJob.Net.Xmpp.StanzaErrorType.ErrorType value describing the properties of the
		/// given stanza error condition.
		/// </returns>
		public static StanzaErrorType GetStanzaErrorType(StanzaErrorCondition condition)
		{
			// Throws NullReferenceException on unboxing for UndefinedCondition or any other
			// condition that is not in the table, so guard the call with CanGetStanzaErrorType.
			return (StanzaErrorType)stanzaErrorTypes[condition];
		}

		// --
		// Xmpp Stream Errors
		// --
		
		/// <summary>
		/// Gets the string corresponding to the given stream condition.
		/// </summary>
		/// <param name="condition">
		/// The stream condition to get the string for.
		/// </param>
		/// <returns>
		/// A System.String containing the string representation of the stream
		/// condition in a stream condition error.
		/// </returns>
		public static string GetString(XmppStreamErrorCondition condition)
		{
			// Returns null for a condition that is not in the table.
			return (string)streamConditions[condition];
		}

		/// <summary>
		/// Checks if the given stream condition can be mapped to a string.
		/// </summary>
		/// <param name="condition">
		/// The condition to check for.
		/// </param>
		public static bool CanGetString(XmppStreamErrorCondition condition)
		{
			return streamConditions.ContainsKey(condition);
		}

		/// <summary>
		/// Gets the stream condition corresponding to the given string output.
		/// </summary>
		/// <param name="str">
		/// The string to convert.
		/// </param>
		/// <returns>
		/// A value from the ErrorCondition enumeration.
		/// </returns>
		public static XmppStreamErrorCondition GetStreamErrorCondition(string str)
		{
			// Throws NullReferenceException on unboxing for an unknown string. XmppStreamError
			// only calls this after CanGetStreamErrorCondition has matched the name.
			return (XmppStreamErrorCondition)streamConditionReverse[str];
		}

		/// <summary>
		/// Checks if the given string can be converted to a stream condition.
		/// </summary>
		/// <param name="str">The string to be checked.</param>
		public static bool CanGetStreamErrorCondition(string str)
		{
			return streamConditionReverse.ContainsKey(str);
		}

		// ---
		// Stream Types
		// ---

		public static string GetString(XmppStreamType streamType)
		{
			// The stream type is the default namespace of the stream element. Any other value
			// throws instead of returning null, unlike the table-based lookups above.
			switch (streamType)
			{
				case XmppStreamType.JabberClient:
					return "jabber:client";
				case XmppStreamType.JabberServer:
					return "jabber:server";
				default:
					throw new ArgumentOutOfRangeException("streamType");
			}
		}
		
		/// <summary>
		/// Parses the stream's xmlns value. The match is exact and case-sensitive, any other
		/// namespace throws ArgumentOutOfRangeException, and a null str also reaches the default
		/// case.
		/// </summary>
		public static XmppStreamType GetStreamType(string str)
		{
			switch (str)
			{
				case "jabber:client":
					return XmppStreamType.JabberClient;
				case "jabber:server":
					return XmppStreamType.JabberServer;
				default:
					throw new ArgumentOutOfRangeException("str");
			}
		}
		
		// ---
		// Message Types
		// ---
		
		/// <summary>
		/// Gets the string corresponding to the given message type.
		/// </summary>
		/// <param name="type">
		/// The message type to get the string for.
		/// </param>
		/// <returns>
		/// A System.String containing the string representation of the message
		/// type in a message stanza.
		/// </returns>
		public static string GetString(MessageType type)
		{
			// Returns null for a type that is not in the table.
			return (string)messageTypeStrings[type];
		}

		/// <summary>
		/// Checks if the given message type can be mapped to a string.
		/// </summary>
		/// <param name="type">
		/// The message type to check.
		/// </param>
		public static bool CanGetString(MessageType type)
		{
			return messageTypeStrings.ContainsKey(type);
		}

		/// <summary>
		/// Gets the message type corresponding to the given string output.
		/// </summary>
		/// <param name="str">
		/// The string to convert.
		/// </param>
		/// <returns>
		/// A value from the MessageType enumeration.
		/// </returns>
		public static MessageType GetMessageType(string str)
		{
			// Throws NullReferenceException on unboxing for an unknown string, so check with
			// CanGetMessageType first.
			return (MessageType)messageTypeReverse[str];
		}

		/// <summary>
		/// Checks if the given string can be converted to a valid message type.
		/// </summary>
		/// <param name="str">
		/// The string to check.
		/// </param>
		public static bool CanGetMessageType(string str)
		{
			return messageTypeReverse.ContainsKey(str);
		}
		
		// ---
		// Presence Types
		// ---

		/// <summary>
		/// Gets the string corresponding to the given presence type.
		/// </summary>
		/// <param name="type">
		/// The presence type to get the string for.
		/// </param>
		/// <returns>
		/// A System.String containing the string representation of the
		/// presence type in a presence stanza.
		/// </returns>
		public static string GetString(PresenceType type)
		{
			return (string)presenceTypeStrings[type];
		}

		/// <summary>
		/// Checks if the given presence type can be mapped to a string.
		/// </summary>
		/// <param name="type">
		/// The presence type to check.
		/// </param>
		public static bool CanGetString(PresenceType type)
		{
			return presenceTypeStrings.ContainsKey(type);
		}

		/// <summary>
		/// Gets the presence type corresponding to the given string output.
		/// </summary>
		/// <param name="str">
		/// The string to convert.
		/// </param>
		/// <returns>
		/// A value from the PresenceType enumeration.
		/// </returns>
		public static PresenceType GetPresenceType(string str)
		{
			// Throws NullReferenceException on unboxing for an unknown string, including an empty
			// one, so check with CanGetPresenceType first.
			return (PresenceType)presenceTypeReverse[str];
		}

		/// <summary>
		/// Checks if the given string can be converted to a valid presence type.
		/// </summary>
		/// <param name="str">
		/// The string to check.
		/// </param>
		public static bool CanGetPresenceType(string str)
		{
			return presenceTypeReverse.ContainsKey(str);
		}

		// ---
		// Roster Subscription Types
		// ---
		
		/// <summary>
		/// Gets the string corresponding to the given subscription type.
		/// </summary>
		/// <param name="type">
		/// The subscription type to get the string for.
		/// </param>
		/// <returns>
		/// A System.String containing the string representation of the
		/// subscription type in an iq:roster stanza.
		/// </returns>
		public static string GetString(IqRoster.SubscriptionType type)
		{
			return (string)subscriptionTypeStrings[type];
		}

		/// <summary>
		/// Checks if the given subscription type can be mapped to a string.
		/// </summary>
		/// <param name="type">
		/// The subscription type to check.
		/// </param>
		public static bool CanGetString(IqRoster.SubscriptionType type)
		{
			return subscriptionTypeStrings.ContainsKey(type);
		}

		/// <summary>
		/// Gets the subscription  corresponding to the given string output.
		/// </summary>
		/// <param name="str">
		/// The string to convert.
		/// </param>
		/// <returns>
		/// A value from the IqRosterType.SubscriptionType enumeration.
		/// </returns>
		public static IqRoster.SubscriptionType GetRosterSubscriptionType(string str)
		{
			// Throws NullReferenceException on unboxing for an unknown string, so check with
			// CanGetRosterSubscriptionType first.
			return (IqRoster.SubscriptionType)subscriptionTypeReverse[str];
		}

		/// <summary>
		/// Checks if the given string can be converted to a valid subscription type.
		/// </summary>
		/// <param name="str">
		/// The string to check.
		/// </param>
		public static bool CanGetRosterSubscriptionType(string str)
		{
			return subscriptionTypeReverse.ContainsKey(str);
		}

	}
}
