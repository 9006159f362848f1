/*
 * Builds and reads the xmsData element of an OMS request, whose user, header and body children are
 * looked up by tag and namespace and created through the Add methods. The fuller overloads create
 * the child and then fill it. Header overloads stamp the current time as the schedule and append
 * recipients to a "to" list, and the body overload turns each string into its own plain-text
 * content part. The client attribute is read and written directly.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    public class XmsDataNode:OmsElement
    {
        public const string TagName = "xmsData";
        public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";
        public UserNode User
        {
            get
            {
                return (UserNode)SelectChildNode(UserNode.TagName, UserNode.NamespaceUri);
            }
        }
        public XmsHeaderNode Header
        {
            get
            {
                return (XmsHeaderNode)SelectChildNode(XmsHeaderNode.TagName, XmsHeaderNode.NamespaceUri);
            }
        }
        public XmsBodyNode Body
        {
            get
            {
                return (XmsBodyNode)SelectChildNode(XmsBodyNode.TagName, XmsBodyNode.NamespaceUri);
            }
        }
        public string Client
        {
            get { return GetAttribute("client"); }
            set { SetAttribute("client",value); }
        }  
        public XmsDataNode(OmsDocument ownerDocument):base(TagName,NamespaceUri,ownerDocument)
        {
        }

        /// <summary>
        /// These null checks run before the three-argument overload repeats them; that overload
        /// then receives null as the reply phone.
        /// </summary>
        public UserNode AddUserNode(string userId, string password)
        {
            if (userId==null)
            {
                throw new ArgumentNullException("userId");
            }
            if (password==null)
            {
                throw new ArgumentNullException("password");
            }
            return AddUserNode(userId,password,null);
        }
        public UserNode AddUserNode(string userId, string password, string replyPhone)
        {
            if (userId == null)
            {
                throw new ArgumentNullException("userId");
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            UserNode userNode = AddUserNode();
            userNode.UserId = userId;
            userNode.Password = password;
            userNode.ReplyPhone = replyPhone;
            return userNode;
        }
        /// <summary>
        /// The cast throws InvalidCastException if the created element is not a UserNode.
        /// </summary>
        public UserNode AddUserNode()
        {
            return (UserNode)AddElement("user",NamespaceUri);
        }
        public XmsHeaderNode AddHeaderNode()
        {
            return (XmsHeaderNode)AddElement("xmsHead",NamespaceUri);
        }
        public XmsHeaderNode AddHeaderNode(RequiredServiceType requiredService, params string[] recipients)
        {
            XmsHeaderNode node = (XmsHeaderNode)AddElement("xmsHead",NamespaceUri);
            // DateTime.Now is local time; the Scheduled setter converts it to UTC and drops the
            // seconds.
            node.Scheduled = DateTime.Now;
            node.RequiredService = requiredService;
            // Reading Recipients creates the "to" element when it is missing, so it exists even
            // when no recipients are passed; a null recipient throws after the earlier ones are
            // added.
            node.Recipients.AddRange(recipients);
            return node;
        }
        public XmsHeaderNode AddHeaderNode(RequiredServiceType requiredService, string sourceType, string subject, params string[] recipients)
        {
            XmsHeaderNode node = (XmsHeaderNode)AddElement("xmsHead",NamespaceUri);
            node.Scheduled = DateTime.Now;
            node.SourceType = sourceType;
            node.Subject = subject;
            node.RequiredService = requiredService;
            node.Recipients.AddRange(recipients);
            return node;
        }
        public XmsBodyNode AddBodyNode()
        {
            return (XmsBodyNode)AddElement(XmsBodyNode.TagName, XmsBodyNode.NamespaceUri);
        }
        /// <summary>
        /// Each string becomes a separate text/plain content part in argument order; passing no
        /// strings gives a body with no content.
        /// </summary>
        public XmsBodyNode AddBodyNode(params string[] smsMessage)
        {
            XmsBodyNode node = (XmsBodyNode)AddElement(XmsBodyNode.TagName, XmsBodyNode.NamespaceUri);
            foreach (string st in smsMessage)
            {
                node.AddTextContent(st);
            }
            return node;
        }
    }
}
