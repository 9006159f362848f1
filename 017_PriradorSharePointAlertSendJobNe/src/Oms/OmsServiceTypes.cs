/*
 * SOAP client types for an OMS endpoint, XML nodes that describe the services it supports, and a
 * wrapper that sends an SMS in one call. OMSService issues the three SOAP operations. The
 * service-info nodes read the returned description and expose the SMS limits.
 * OmsNotificationProvider builds an OmsClient from credentials and a URL and reports the outcome
 * as a bool.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    using System;
    using System.Collections.Generic;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml;

    // The OMS pieces the client calls and no copy holds: the service's SOAP proxy, the service-info
    // nodes, the required-service names, and the one-call sender Master uses.
    public enum RequiredServiceType { SMS_SENDER, MMS_SENDER }

    /// <summary>
    /// Each operation goes through SoapHttpClientProtocol.Invoke and returns the first element of
    /// the result array cast to string; the endpoint is the inherited Url property.
    /// </summary>
    [WebServiceBinding(Name = "OMSServiceSoap", Namespace = "http://schemas.microsoft.com/office/Outlook/2006/OMS")]
    public class OMSService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://schemas.microsoft.com/office/Outlook/2006/OMS/GetServiceInfo", RequestNamespace = "http://schemas.microsoft.com/office/Outlook/2006/OMS", ResponseNamespace = "http://schemas.microsoft.com/office/Outlook/2006/OMS")]
        public string GetServiceInfo() { return (string)Invoke("GetServiceInfo", new object[0])[0]; }

        [SoapDocumentMethod("http://schemas.microsoft.com/office/Outlook/2006/OMS/GetUserInfo", RequestNamespace = "http://schemas.microsoft.com/office/Outlook/2006/OMS", ResponseNamespace = "http://schemas.microsoft.com/office/Outlook/2006/OMS")]
        public string GetUserInfo(string xmsUser) { return (string)Invoke("GetUserInfo", new object[] { xmsUser })[0]; }

        [SoapDocumentMethod("http://schemas.microsoft.com/office/Outlook/2006/OMS/DeliverXms", RequestNamespace = "http://schemas.microsoft.com/office/Outlook/2006/OMS", ResponseNamespace = "http://schemas.microsoft.com/office/Outlook/2006/OMS")]
        public string DeliverXms(string xmsData) { return (string)Invoke("DeliverXms", new object[] { xmsData })[0]; }
    }

    public class ServiceInfoNode : OmsElement
    {
        public ServiceInfoNode(OmsDocument document) : base("serviceInfo", "http://schemas.microsoft.com/office/Outlook/2006/OMS", document) { }

        /// <summary>
        /// Builds a new list on every read. It selects the children of each supportedService
        /// element by local name, ignoring namespaces, and keeps only nodes that are OmsSenderNode
        /// instances.
        /// </summary>
        public List<OmsSenderNode> SupportedServices
        {
            get
            {
                var result = new List<OmsSenderNode>();
                foreach (XmlNode node in SelectNodes("*[local-name()='supportedService']/*"))
                    if (node is OmsSenderNode) result.Add((OmsSenderNode)node);
                return result;
            }
        }

        /// <summary>
        /// Returns the first SMS sender in the list, or null when there is none.
        /// </summary>
        public SmsSenderNode GetSmsSenderNode() { return SupportedServices.Find(n => n is SmsSenderNode) as SmsSenderNode; }
    }

    public class SupportedServiceNode : OmsElement
    {
        public SupportedServiceNode(OmsDocument document) : base("supportedService", "http://schemas.microsoft.com/office/Outlook/2006/OMS", document) { }
    }

    public class SmsSenderNode : OmsSenderNode
    {
        public SmsSenderNode(OmsDocument document) : base("SMS_SENDER", "http://schemas.microsoft.com/office/Outlook/2006/OMS", document) { }
        /// <summary>
        /// Each limit goes through int.Parse, so an attribute that is absent or not numeric throws
        /// instead of giving a default.
        /// </summary>
        public int MaxRecipientsPerMessage { get { return int.Parse(GetAttribute("maxRecipientsPerMessage")); } }
        public int MaxMessagesPerSend { get { return int.Parse(GetAttribute("maxMessagesPerSend")); } }
        public int MaxSbcsPerMessage { get { return int.Parse(GetAttribute("maxSbcsPerMessage")); } }
        public int MaxDbcsPerMessage { get { return int.Parse(GetAttribute("maxDbcsPerMessage")); } }
        /// <summary>
        /// Null when there is no LONG_SMS_SENDER child or the node found is not a
        /// LongSmsSenderNode.
        /// </summary>
        public LongSmsSenderNode LongSmsSender { get { return SelectSingleNode("*[local-name()='LONG_SMS_SENDER']") as LongSmsSenderNode; } }
    }

    public static class OmsNotificationProvider
    {
        /// <summary>
        /// Any exception from building the client or sending is written to the trace provider and
        /// turned into false; callers see only the result.
        /// </summary>
        public static bool SendMessage(string user, string password, string[] recipients, string message, string url)
        {
            try
            {
                new OmsClient { UserId = user, Password = password, OmsServerUrl = url }.SendSms(message, recipients);
                return true;
            }
            catch (Exception ex)
            {
                Prirador.SharePoint.AlertsReceivers.PriradorTraceProvider.WriteException(ex);
                return false;
            }
        }
    }
}
