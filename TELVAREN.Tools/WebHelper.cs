/*
 * Sends an HTTP request with a text body and returns the whole response as a string, or null on
 * failure. The three-argument getHTML always uses POST. The four-argument one sets the proxy and
 * method, writes the body for any method other than GET, then reads the response to the end. Any
 * exception is caught, HasError is raised with a null sender, and null is returned.
 */
using System;
using System.Text;
using System.IO;
using System.Net;


namespace TELVAREN.Tools
{
    public class WebHelper
    {
        /// <summary>
        /// The event is static, so every subscribed handler fires on a failure in any call.
        /// </summary>
        public static event EventHandler HasError;

        public static string getHTML(string urlToRead, string param, WebProxy proxy)
        {
            return getHTML(urlToRead, param, proxy, "POST");
        }

        public static string getHTML(string urlToRead, string param, WebProxy proxy, string requestMethod)
        {
            string result = null;
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(urlToRead);
                // A null proxy falls back to the system default proxy.
                if (proxy == null)
                {
                    webRequest.Proxy = WebRequest.DefaultWebProxy;
                }
                else
                {
                    webRequest.Proxy = proxy;
                }

                webRequest.Method = requestMethod;
                if (requestMethod == "POST")
                {
                    webRequest.ContentType = "application/x-www-form-urlencoded";
                }
                // A GET carries no body.
                if (requestMethod != "GET")
                {
                    // ASCII writes one byte per character, so the character count equals the bytes
                    // sent. A null param throws here and ends in the catch, which returns null.
                    webRequest.ContentLength = param.Length;
                    using StreamWriter requestWriter = new StreamWriter(webRequest.GetRequestStream(), Encoding.ASCII);
                    requestWriter.Write(param);
                    requestWriter.Close();
                }

                using WebResponse response = webRequest.GetResponse();
                using StreamReader responseReader = new StreamReader(response.GetResponseStream());
                string responseText = responseReader.ReadToEnd();
                responseReader.Close();

                result = responseText;
            }
            catch (Exception)
            {
                if (HasError != null)
                {
                    HasError(null, EventArgs.Empty);
                }
                result = null;
            }
            return result;
        }
    }
}
