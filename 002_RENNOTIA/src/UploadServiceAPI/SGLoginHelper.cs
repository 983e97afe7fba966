using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;

namespace RENNOTIA.UploadServiceAPI
{
    // Signs in at the server's sign-in endpoint; the answer's session cookie opens the upload service.
    [ComVisible(true)]
    [Guid(GUIDS._ISGLoginHelper)]
    [ClassInterface(ClassInterfaceType.None)]
    public class SGLoginHelper : ISGLoginHelper
    {
        public string LastError { get; set; }

        public string SGVersion { get; set; }

        public string ConnectedUsername { get; set; }

        public string LoginSG(string usename, string password, string loginUrl)
        {
            return Login(loginUrl, "username=" + Uri.EscapeDataString(usename) + "&password=" + Uri.EscapeDataString(password), false);
        }

        public void LoginSGWinAuth(string loginUrl)
        {
            Login(loginUrl, "", true);
        }

        string Login(string loginUrl, string form, bool windowsAuthentication)
        {
            LastError = ConnectedUsername = SGVersion = null;
            try
            {
                var answer = JObject.Parse(Http.Post(loginUrl, null, Encoding.UTF8.GetBytes(form), "application/x-www-form-urlencoded", windowsAuthentication, out var cookie));
                ConnectedUsername = (string)answer["UserName"];
                SGVersion = (string)answer["Version"];
                return cookie;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return null;
            }
        }
    }

    static class Http
    {
        // Posts a body and answers the response text; an error status throws with the server's reason.
        public static string Post(string url, string cookie, byte[] body, string contentType, bool windowsAuthentication, out string setCookie)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            // Mono's WCF needs a Content-Type on every POST, and no JSON one on an empty body.
            request.ContentType = contentType;
            request.UseDefaultCredentials = windowsAuthentication;
            if (cookie != null)
                request.Headers[HttpRequestHeader.Cookie] = cookie;
            using (var stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    setCookie = response.Headers[HttpResponseHeader.SetCookie]?.Split(';')[0];
                    return new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                var reason = (response.StatusDescription + " " + new StreamReader(response.GetResponseStream()).ReadToEnd()).Trim();
                throw new WebException((int)response.StatusCode + " " + reason, e, e.Status, response);
            }
        }
    }
}
