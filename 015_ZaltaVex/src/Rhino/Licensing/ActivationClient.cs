using System;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace Rhino.Licensing
{
    internal class ActivationClient
    {
        #region Services functions

        /// <summary>
        /// Posts form fields to url + "/" + method and returns the raw response body. Every failure
        /// surfaces as a plain Exception carrying only the original message.
        /// </summary>
        internal static string PostToService(string activationServiceUrl, string activationServiceMethod, Dictionary<string, string> parameters)
        {
            try
            {
                byte[] postBytes = FormatParams(parameters);
                // Формируем адрес для запроса
                string postUrl = activationServiceUrl + "/" + activationServiceMethod;
                // Создается объект HttpWebRequest для соединения с URL в postUrl
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(postUrl);
                // устанавливаем для него значение POST
                webRequest.Method = "POST";
                webRequest.KeepAlive = false;
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.ContentLength = postBytes.Length;
                // In milliseconds. It covers both GetRequestStream and GetResponse.
                webRequest.Timeout = 30000; //30 seconds timeout

                var requestStream = webRequest.GetRequestStream();

                // Пишем переменные и их значения в байтовый массив,
                // а потом этот массив пишем в выходной поток
                requestStream.Write(postBytes, 0, postBytes.Length);
                // Создается объект WebResponse для получения ответа на запрос
                HttpWebResponse webResponse = null;
                string responseString = String.Empty;
                webResponse = (HttpWebResponse)webRequest.GetResponse();
                // создаем объект StreamReader для получение данных WebResponse
                // и записываем полученные данные в переменную responseString 
                using (var responseReader = new System.IO.StreamReader(webResponse.GetResponseStream()))
                {
                    responseString = responseReader.ReadToEnd();
                }
                return responseString;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Формирует массив байтов содержащий параметры запроса к сервису
        /// </summary>
        static byte[] FormatParams(Dictionary<string, string> parameters)
        {
            var sb = new StringBuilder();
            foreach (var key in parameters.Keys)
            {
                sb.Append(key);
                sb.Append('=');
                sb.Append(parameters[key]);
                sb.Append('&');
            }
            // Drops the trailing '&'. An empty dictionary makes this throw
            // ArgumentOutOfRangeException, so callers must pass at least one pair.
            sb.Remove(sb.Length - 1, 1);
            var enc = new UTF8Encoding();
            return enc.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Any failure, including a non-success status (GetResponse throws on it), yields false.
        /// </summary>
        internal static bool IsActivationServerReachable()
        {
            bool result = false;
            try
            {
                string postUrl = "http://activation.example";
                var webRequest = (HttpWebRequest)WebRequest.Create(postUrl);
                var webResponse = (HttpWebResponse)webRequest.GetResponse();
                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    result = true;
                }
            }
            catch { }
            return result; 
        }
        
        #endregion
    }
}
