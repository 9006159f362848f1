/*
 * Talks to an OMS web service through the OMSService proxy held in InnerService. Each call follows
 * the same path: it builds a request OmsDocument, sends its InnerXml as a string, loads the reply
 * into a new OmsDocument and returns the extracted node. UserId, Password, ReplyPhone and
 * ClientName are copied into each request. SendSms first fetches the service info to learn the SMS
 * limits. It then splits the text with SmsSenderSplitter and delivers the same pages in batches of
 * recipients.
 */
using System;
using System.Security.Cryptography;
using System.Diagnostics;

namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    using System.Collections.Generic;

    /// <summary>
    /// Класс, обеспечивающий взаимодействие с вэб сервисом.
    /// </summary>
    public class OmsClient
    {
        /// <summary>
        /// OmsServerUrl stores nothing itself, so replacing this proxy also replaces the URL in
        /// use.
        /// </summary>
        private OMSService _InnerService;
        /// <summary>
        /// Объект веб-сервиса
        /// </summary>
        public OMSService InnerService
        {
            get { return _InnerService; }
            set { _InnerService = value; }
        }
        /// <summary>
        /// Url веб-сервиса
        /// </summary>
        public string OmsServerUrl
        {
            // It reads through InnerService, so InnerService must be non-null; the constructor
            // sets it.
            get { return InnerService.Url; }
            set { InnerService.Url = value; }
        }

        private string _UserId;
        /// <summary>
        /// Идентификатор пользователя
        /// </summary>
        public string UserId
        {
            get { return _UserId; }
            set { _UserId = value; }
        }

        private string _Password;
        /// <summary>
        /// Пароль пользователя
        /// </summary>
        public string Password
        {
            get { return _Password; }
            set { _Password = value; }
        }

        private string _ReplyPhone;
        /// <summary>
        /// Телефон оправителя
        /// </summary>
        public string ReplyPhone
        {
            get { return _ReplyPhone; }
            set { _ReplyPhone = value; }
        }

        private string _ClientName;
        /// <summary>
        /// Имя клиента
        /// </summary>
        public string ClientName
        {
            get { return _ClientName; }
            set { _ClientName = value; }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        public OmsClient()
        {
            // Requests get a Client value only when this is non-empty, so setting it to null or ""
            // leaves Client unset.
            ClientName = "Prirador.Sharepoint.Activities";
            InnerService = new OMSService();
        }

        /// <summary>
        /// Отправляет одну смс кучи абонентов
        /// </summary>
        /// <param name="smsMessage"></param>
        /// <param name="recipientPhones"></param>
        virtual public void SendSms(string smsMessage, params string[] recipientPhones)
        {
            // Nulls are checked before the empty-array return, so a null array throws, while an
            // empty array, as from SendSms(text) with no phones, returns without contacting the
            // server.
            if (recipientPhones == null)
                throw new ArgumentNullException("recipientPhones");
            if (smsMessage == null)
                throw new ArgumentNullException("smsMessage");

            if (recipientPhones.Length == 0)
                return;
            // One service-info round trip happens on every SendSms call, before any delivery.
            ServiceInfoNode serviceInfoNode = GetServiceInfo();

            if (serviceInfoNode == null)
                throw new ArgumentNullException("serviceInfoNode");

            SmsSenderNode smsSenderNode = serviceInfoNode.GetSmsSenderNode();

            if (smsSenderNode == null)
                throw new ArgumentOutOfRangeException("OMS Server doesn't support SMS_SENDER service.");

            List<string> pages = new List<string>();
            SmsSenderSplitter splitter = new SmsSenderSplitter(smsSenderNode);// Разбиватель на странички
            // The pages are computed once and reused unchanged for every recipient batch.
            bool foundTextContent = splitter.CreatePages(smsMessage, pages);

            // index is shared by the outer and inner loops, so each batch resumes where the last
            // stopped. Example: 10 phones and MaxRecipientsPerMessage 4 give batches of 4, 4 and
            // 2, so DeliverXms runs three times. index advances only if that limit is at least 1.
            int index = 0;
            while (index < recipientPhones.Length)
            {
                //Создаём запрос
                XmsDataNode dataNode = OmsDocument.CreateXmsDataRequest();
                if (!String.IsNullOrEmpty(ClientName))
                    dataNode.Client = ClientName;
                dataNode.AddUserNode(UserId, Password, ReplyPhone);
                XmsHeaderNode headerNode = dataNode.AddHeaderNode(RequiredServiceType.SMS_SENDER);


                // Кучу абонентов
                for (; index < recipientPhones.Length; index++)
                {
                    // The limit is checked before Add, so a header never holds more than
                    // MaxRecipientsPerMessage phones.
                    if (headerNode.Recipients.Count >= smsSenderNode.MaxRecipientsPerMessage)//Превысили лимит
                        break;
                    headerNode.Recipients.Add(recipientPhones[index]);
                }

                // Содержимое смски
                XmsBodyNode bodyNode = dataNode.AddBodyNode();
                // Every batch carries all pages in the order the splitter produced.
                foreach (string message in pages)
                    bodyNode.AddTextContent(message);

                {
                    // delivery
                    XmsResponseNode responseNode = DeliverXms(dataNode);
                    // A null response raises nothing and counts as success.
                    if (responseNode != null)
                    {
                        foreach (ErrorNode errorNode in responseNode.Errors)
                        {
                            // если код не равен ok, значит произошла ошибка.
                            // Выбросиьт исключение
                            if (errorNode.Code != "ok")
                                throw new OmsErrorException(errorNode.Code, errorNode.Severity, errorNode.OuterXml);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Формирует пакет запроса, отправляет его серверу, разбирает полученный результат.
        /// </summary>
        /// <returns>Информацию о пользователе.</returns>
        public UserInfoNode GetUserInfo()
        {
            XmsUserNode xmsUser = OmsDocument.CreateXmsUserRequest();
            xmsUser.UserId = UserId;
            xmsUser.Password = Password;

            if (!String.IsNullOrEmpty(ClientName))
                xmsUser.Client = ClientName;

            UserInfoNode result = GetUserInfo(xmsUser);

            // В случае ошибок выбрасываем исключение с описанием ошибок
            if (result.Error != null && result.Error.Code != "ok")
                throw new OmsErrorException(result.Error.Code, result.Error.Severity, result.Error.OuterXml);

            return result;
        }

        /// <summary>
        /// Uses a fresh client with no credentials. A null or empty url keeps the proxy's own URL,
        /// and the service info is returned as parsed.
        /// </summary>
        public static ServiceInfoNode CheckUrl(string url)
        {
            OmsClient client = new OmsClient();
            if (!String.IsNullOrEmpty(url))
                client.OmsServerUrl = url;
            ServiceInfoNode siNode = client.GetServiceInfo();
            return siNode;
        }


        /// <summary>Отправляет сообщения</summary>
        public XmsResponseNode DeliverXms(XmsDataNode dataNode)
        {
            if (dataNode == null)
                throw new ArgumentNullException("dataNode");
            // The whole owner document is sent, not just the data node, so the node must sit in
            // the request document built for it.
            string reply = InnerService.DeliverXms(dataNode.OwnerDocument.InnerXml);
            OmsDocument document = new OmsDocument();
            document.LoadXml(reply);
            return document.GetXmsResponse();
        }

        /// <summary>
        /// Запрашивает информацию о сервисе
        /// </summary>
        /// <returns></returns>
        public ServiceInfoNode GetServiceInfo()
        {
            // This request takes no arguments, so no credentials or client name are sent.
            string reply = InnerService.GetServiceInfo();
            OmsDocument document = new OmsDocument();
            document.LoadXml(reply);
            return document.GetServiceInfoNode();
        }

        /// <summary>Возвращает информацию о пользователе</summary>    
        public UserInfoNode GetUserInfo(XmsUserNode userNode)
        {
            if (userNode == null)
                throw new ArgumentNullException("userNode");
            // Same round trip as DeliverXms, using the user node's owner document.
            string reply = InnerService.GetUserInfo(userNode.OwnerDocument.InnerXml);
            OmsDocument document = new OmsDocument();
            document.LoadXml(reply);
            return document.GetUserInfo();
        }

        /// <summary>
        /// Calls to these helpers are dropped from builds that lack the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        public static void TestSendSms()
        {
            OmsClient client = new OmsClient();
            client.UserId = "+15550100000";
            client.Password = "<password>";

            client.OmsServerUrl = "https://secure.smsofficer.com/oms/omsservice.asmx";

            client.SendSms("Hello World", "15550100000");
        }

        [Conditional("DEBUG")]
        public static void TestSendSeveralSms()
        {
            OmsClient client = new OmsClient();
            client.UserId = "+15550100000";
            client.Password = "<password>";

            client.OmsServerUrl = "https://secure.smsofficer.com/oms/omsservice.asmx";

            // Long text and ten recipients exercise both page splitting and recipient batching.
            client.SendSms
                (
                "Раз два три четыре пять начинаем длинный текст считать. 1, 2, 3, 4, 5. Вышел зайчик погулять." +
                " Вдруг охотник выбегает, прямо в зайчика стреляет. " +
                "Раз два три четыре пять начинаем длинный текст считать. 1, 2, 3, 4, 5. Вышел зайчик погулять." +
                " Вдруг охотник выбегает, прямо в зайчика стреляет.",
                "+1", "+2", "+3", "+4", "+5", "+6", "+7", "+8", "+9", "+10"
                );
        }

        [Conditional("DEBUG")]
        public static void TestServiceInfo()
        {
            OmsClient client = new OmsClient();
            client.UserId = "+15550100000";
            client.Password = "<password>";

            client.OmsServerUrl = "https://secure.smsofficer.com/oms/omsservice.asmx";

            ServiceInfoNode serviceInfo = client.GetServiceInfo();
            // The cast throws InvalidCastException if the first supported service is not an SMS
            // sender.
            SmsSenderNode sms = (SmsSenderNode)serviceInfo.SupportedServices[0];
            LongSmsSenderNode longSms = sms.LongSmsSender;

            int maxMessagesPerSend = sms.MaxMessagesPerSend;
        }

        [Conditional("DEBUG")]
        public static void TestUserInfo()
        {
            OmsClient client = new OmsClient();
            client.UserId = "+15550100000";
            client.Password = "<password>";

            client.OmsServerUrl = "https://secure.smsofficer.com/oms/omsservice.asmx";

            UserInfoNode info = client.GetUserInfo();
        }
    }
}
