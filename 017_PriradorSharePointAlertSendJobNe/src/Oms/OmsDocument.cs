namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    using System;
    using System.Diagnostics;
    using System.Xml;

    /// <summary>
    /// Represents an OMS document, we use this class instead of XmlDocument to parse the response.
    /// </summary>
    public class OmsDocument : XmlDocument
    {
        #region constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="OmsDocument"/> class.
        /// </summary>
        public OmsDocument()
        {
        }
        #endregion

        #region override methods
        /// <summary>
        /// When overridden in a derived class, creates an <see cref="XmlElement"/> with the specified
        /// <see cref="XmlNode.Prefix"/>, <see cref="XmlNode.LocalName"/>, and <see cref="XmlNode.NamespaceURI"/>.
        /// </summary>
        /// <param name="prefix">The prefix of the new element.</param>
        /// <param name="localName">The local name of the new element.</param>
        /// <param name="namespaceURI">The namespace URI of the new element.</param>
        /// <returns>The new <see cref="XmlElement"/>.</returns>
        public override XmlElement CreateElement(string prefix, string localName, string namespaceURI)
        {
            // Every tag name, including ones loaded from a response, is looked up in the factory
            // first, so registered OMS tags come back as their own node types and any other tag
            // falls back to a plain XmlElement.
            OmsElement element = OmsElementFactory.CreateElement(this, localName, namespaceURI);
            if (element != null)
            {
                // A registered element is built without a prefix, so one is set only when the
                // caller supplied a non-empty prefix; otherwise the element stays in the default
                // namespace.
                if (prefix != string.Empty)
                {
                    element.Prefix = prefix;
                }

                return element;
            }
            else
            {
                // The base class builds an ordinary element for tags that are not registered, so
                // unknown tags still load instead of failing.
                return base.CreateElement(prefix, localName, namespaceURI);
            }
        }
        #endregion

        #region static methods
        /// <summary>
        /// Creates an XMS data request document.
        /// </summary>
        /// <returns>XMS data request document.</returns>
        public static XmsDataNode CreateXmsDataRequest()
        {
            OmsDocument doc = new OmsDocument();
            // The root is parsed from text rather than appended by hand so that it passes through
            // CreateElement and comes back as an XmsDataNode; the client attribute starts empty.
            doc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-16""?>" + Environment.NewLine +
                        @"<xmsData client="""" xmlns=""http://schemas.microsoft.com/office/Outlook/2006/OMS""></xmsData>");
            XmlNamespaceManager nsMan = new XmlNamespaceManager(doc.NameTable);
            nsMan.AddNamespace("n", "http://schemas.microsoft.com/office/Outlook/2006/OMS");
            // XPath ignores the default namespace, so the root has to be matched through the "n"
            // prefix bound to the OMS namespace, or nothing would be found.
            XmsDataNode dataNode = (XmsDataNode)doc.SelectSingleNode("n:xmsData", nsMan);
            // The caller gets the root node and not the document; the document can be reached
            // through the node's OwnerDocument.
            return (dataNode);
        }

        /// <summary>
        /// Creates an XMS user request document.
        /// </summary>
        /// <returns>XMS user request document.</returns>
        public static XmsUserNode CreateXmsUserRequest()
        {
            OmsDocument doc = new OmsDocument();
            // Built the same way as the data request so that the root comes back as an
            // XmsUserNode.
            doc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-16""?>" + Environment.NewLine +
                        @"<xmsUser client="""" xmlns=""http://schemas.microsoft.com/office/Outlook/2006/OMS""></xmsUser>");
            XmlNamespaceManager nsMan = new XmlNamespaceManager(doc.NameTable);
            nsMan.AddNamespace("n", "http://schemas.microsoft.com/office/Outlook/2006/OMS");
            XmsUserNode userNode = (XmsUserNode)doc.SelectSingleNode("n:xmsUser", nsMan);
            return (userNode);
        }
        #endregion

        #region public methods
        /// <summary>
        /// Returns the <see cref="XmsDataNode"/> data node contained by the document object.
        /// </summary>
        /// <returns>XMS data node in the document object.</returns>
        public XmsDataNode GetXmsDataNode()
        {
            // A prefix is needed here for the same reason: an unprefixed name in XPath would not
            // match elements in the OMS default namespace.
            XmlNamespaceManager manager = new XmlNamespaceManager(base.NameTable);
            manager.AddNamespace("n", "http://schemas.microsoft.com/office/Outlook/2006/OMS");

            // Only the document element is searched, so this returns null when the root is some
            // other tag, for example a response document.
            return (XmsDataNode)this.SelectSingleNode("n:xmsData", manager);
        }

        /// <summary>
        /// Returns the <see cref="ServiceInfoNode"/> service information node contained by the document object.
        /// </summary>
        /// <returns>Service information node in the document object.</returns>
        public ServiceInfoNode GetServiceInfoNode()
        {
            XmlNamespaceManager manager = new XmlNamespaceManager(base.NameTable);
            manager.AddNamespace("n", "http://schemas.microsoft.com/office/Outlook/2006/OMS");

            // Returns null unless the root element is serviceInfo.
            return (ServiceInfoNode)this.SelectSingleNode("n:serviceInfo", manager);
        }

        /// <summary>
        /// Returns the <see cref="XmsResponseNode"/> response node contained by the document object.
        /// </summary>
        /// <returns>Response node in the document object.</returns>
        public XmsResponseNode GetXmsResponse()
        {
            XmlNamespaceManager manager = new XmlNamespaceManager(base.NameTable);
            manager.AddNamespace("n", "http://schemas.microsoft.com/office/Outlook/2006/OMS");

            // Returns null unless the root element is xmsResponse.
            return (XmsResponseNode)this.SelectSingleNode("n:xmsResponse", manager);
        }
        /// <summary>
        /// Returns the <see cref="UserInfoNode"/> user info node contained by the document object.
        /// </summary>
        /// <returns>User info node in the document object.</returns>
        public UserInfoNode GetUserInfo()
        {
            XmlNamespaceManager manager = new XmlNamespaceManager(base.NameTable);
            manager.AddNamespace("n", "http://schemas.microsoft.com/office/Outlook/2006/OMS");

            // Returns null unless the root element is userInfo.
            return (UserInfoNode)this.SelectSingleNode("n:userInfo", manager);
        }
        #endregion

        #region Debug Methods
        /// <summary>
        /// Test method of <see cref="XmsDataNode"/> data node.
        /// </summary>
        [Conditional("DEBUG")]
        static public void TestLoadXmsData()
        {
            string xms = @"<?xml version=""1.0"" encoding=""utf-8""?>" + Environment.NewLine +
                        @"<xmsData client=""Microsoft Office Outlook 12.0"" xmlns = ""http://schemas.microsoft.com/office/Outlook/2006/OMS"">" + Environment.NewLine +
                        "<user>" + Environment.NewLine +
                        "<userId>myname</userId>" + Environment.NewLine +
                        "<password>mypwd</password>" + Environment.NewLine +
                        "<replyPhone>13800000000</replyPhone>" + Environment.NewLine +
                        "<customData/>" + Environment.NewLine +
                        "</user>" + Environment.NewLine +
                        "<xmsHead>" + Environment.NewLine +
                        "<scheduled>2005-04-20T14:20:00Z</scheduled>" + Environment.NewLine +
                        "<requiredService>SMS_SENDER</requiredService>" + Environment.NewLine +
                        "<to>" + Environment.NewLine +
                        "<recipient>135xxxx</recipient>" + Environment.NewLine +
                        "<recipient>139xxxx</recipient>" + Environment.NewLine +
                        "</to>" + Environment.NewLine +
                        "</xmsHead>" + Environment.NewLine +
                        @"<xmsBody format=""SMS"">" + Environment.NewLine +
                        @"<content contentType=""text/plain"" contentId=""Att0.txt@AB1B43B2B0594564.B94EF7ABB12B49BA""" + Environment.NewLine +
                        @"contentLocation=""1.txt"">(1/2)This is the first SMS message...</content>" + Environment.NewLine +
                        @"<content contentType=""text/plain"" contentId=""Att1.txt@AB1B43B2B0594564.B94EF7ABB12B49BA""" + Environment.NewLine +
                        @"contentLocation=""2.txt"">(2/2)This is the second SMS message...</content>" + Environment.NewLine +
                        @"</xmsBody>" + Environment.NewLine +
                        @"</xmsData>";
            OmsDocument doc = new OmsDocument();
            doc.LoadXml(xms);

            // LastChild is the root here because the only other top-level node in this text is the
            // XML declaration before it.
            XmsDataNode dataNode = (XmsDataNode)doc.LastChild;
            // Removing one recipient and adding another exercises the recipient list on a node
            // that was built by the factory during loading.
            dataNode.Header.Recipients.Remove("139xxxx");
            dataNode.Header.Recipients.Add("70000000000");
        }

        /// <summary>
        /// Test method of <see cref="ServiceInfoNode"/> service information node.
        /// </summary>
        [Conditional("DEBUG")]
        static public void TestLoadServiceInfo()
        {
            string serviceInfo = @"<?xml version=""1.0"" encoding=""utf-8""?>" + Environment.NewLine +
                        @"<serviceInfo xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns=""http://schemas.microsoft.com/office/Outlook/2006/OMS"">" + Environment.NewLine +
                        "<serviceProvider>ABC Company</serviceProvider>" + Environment.NewLine +
                        "<serviceUri>http://www.abc.com.cn/OMS3/XMS.asmx</serviceUri>" + Environment.NewLine +
                        "<signUpPage>http://www.abc.com.cn/ws/xmssignup.aspx/</signUpPage>" + Environment.NewLine +
                        "<targetLocale>2052</targetLocale>" + Environment.NewLine +
                        "<localName>ABC Mobile Service</localName>" + Environment.NewLine +
                        "<englishName>ABC Mobile Service</englishName>" + Environment.NewLine +
                        "<authenticationType>Other</authenticationType>" + Environment.NewLine +
                        "<batchSize>255</batchSize>" + Environment.NewLine +
                        "<supportedService>" + Environment.NewLine +
                        "<SMS_SENDER maxRecipientsPerMessage=\"50\" maxMessagesPerSend=\"20\" maxSbcsPerMessage=\"140\" maxDbcsPerMessage=\"70\" >" + Environment.NewLine +
                        "<LONG_SMS_SENDER maxRecipientsPerMessage=\"50\" maxMessagesPerSend=\"255\" maxSbcsPerMessage=\"153\" maxDbcsPerMessage=\"67\" />" + Environment.NewLine +
                        "</SMS_SENDER>" + Environment.NewLine +
                        "<MMS_SENDER supportSlide=\"true\" maxRecipientsPerMessage=\"100\" maxSizePerMessage=\"30000\" maxSlidesPerMessage=\"10\" />" + Environment.NewLine +
                        "</supportedService>" + Environment.NewLine +
                        "</serviceInfo>";
            OmsDocument doc = new OmsDocument();
            doc.LoadXml(serviceInfo);

            ServiceInfoNode infoNode = doc.GetServiceInfoNode();
            // Writes each supported service out to the debug listener so that a change to the
            // parsed nodes can be checked by eye.
            foreach (XmlNode n in infoNode.SupportedServices)
            {
                Debug.WriteLine(n.OuterXml);
            }
        }
        #endregion
    }
}
