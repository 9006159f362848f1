using System.Security.Cryptography;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    /// <summary>
    /// Common interface that should be used for all XML parser provided in WCMP library.
    /// </summary>
    public interface ILightXmlParser
    {
        /// <summary>
        /// Reset and Push are declared together so one parser can be reused across streams by
        /// pushing text pieces and reading elements one at a time.
        /// </summary>
        bool IsInitialState { get; }
        void Reset();
        void Push(string xmlChunk);
        bool Read();
        XmlElementType ElementType { get; }
        string XmlValue { get; }
    }
}
