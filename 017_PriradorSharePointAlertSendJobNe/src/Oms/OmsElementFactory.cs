namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    using System;

    /// <summary>
    /// Static class used to maintain a collection of custom element types.
    /// </summary>
    static public class OmsElementFactory
    {
        /// <summary>
        /// The static constructor fills this table once, before first use; it is keyed by
        /// "namespace:tag" strings made by OmsElementTypeInfo.GetKey.
        /// </summary>
        static OmsElementTypeInfoCollection mItems;

        static OmsElementFactory()
        {
            mItems = new OmsElementTypeInfoCollection();

            // Each entry maps a tag in the OMS namespace to its node class. A class registered
            // here must have a constructor that takes one OmsDocument, because instances are made
            // through Activator with that single argument.
            RegisterElement("xmsData", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(XmsDataNode));
            RegisterElement("user", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(UserNode));
            RegisterElement("xmsHead", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(XmsHeaderNode));
            RegisterElement("to", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(ToNode));
            RegisterElement("xmsBody", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(XmsBodyNode));
            RegisterElement("content", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(ContentNode));
            RegisterElement("xmsResponse", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(XmsResponseNode));
            RegisterElement("error", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(ErrorNode));
            RegisterElement("serviceInfo", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(ServiceInfoNode));
            RegisterElement("SMS_SENDER", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(SmsSenderNode));
            RegisterElement("LONG_SMS_SENDER", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(LongSmsSenderNode));
            RegisterElement("MMS_SENDER", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(MmsSenderNode));
            RegisterElement("xmsUser", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(XmsUserNode));
            RegisterElement("userInfo", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(UserInfoNode));
            RegisterElement("supportedService", "http://schemas.microsoft.com/office/Outlook/2006/OMS", typeof(SupportedServiceNode));
        }

        /// <summary>
        /// Create an instance of the custom element type.
        /// </summary>
        /// <param name="doc">The <see cref="Prirador.SharePoint.AlertSendJob.Net.Oms.OmsDocument"/> object which owns the element.</param>
        /// <param name="tagName">The element tag name.</param>
        /// <param name="namespaceUri">The namespace URI of the element.</param>
        /// <returns>Element instance.</returns>
        static public OmsElement CreateElement(OmsDocument doc, string tagName, string namespaceUri)
        {
            OmsElementTypeInfo t = mItems[OmsElementTypeInfo.GetKey(tagName, namespaceUri)];
            if (t != null)
            {
                return t.CreateInstance(doc);
            }

            // Returning null tells OmsDocument to fall back to a plain XmlElement.
            return null;
        }

        /// <summary>
        /// Register a custom element type.
        /// </summary>
        /// <param name="TagName">The tag name of the element.</param>
        /// <param name="NameSpace">The namespace URI of the element.</param>
        /// <param name="Type">The Type of the custom element class.</param>
        static public void RegisterElement(string TagName, string NameSpace, Type Type)
        {
            RegisterElement(new OmsElementTypeInfo(TagName, NameSpace, Type));
        }
        /// <summary>
        /// Register a custom element type.
        /// </summary>
        /// <param name="type">The type info of the custom element.</param>
        static public void RegisterElement(OmsElementTypeInfo type)
        {
            // The key comes from ToString, so it matches the one GetKey builds for lookups. If the
            // same tag is registered twice, both entries are kept, and a lookup by name returns
            // the first one.
            mItems.Add(type.ToString(), type);
        }
        /// <summary>
        /// Collection of registered OMS element type info.
        /// </summary>
        static public OmsElementTypeInfoCollection Items {get{ return mItems; }}
    }
}
