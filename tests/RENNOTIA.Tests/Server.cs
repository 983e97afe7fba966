using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

// One upload host (service and sign-in stand-in) on a free loopback port, for every test.
public static class Server
{
    public static readonly string Url;
    public static readonly string Storage;

    static Server()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        Storage = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(Storage, "users.txt"), "alice:secret\nbob:pw\n");
        UploadHost.Start(Url, Storage);
    }

    // Posts to the service (or to the sign-in endpoint); answers the status and the text.
    public static HttpStatusCode Post(string path, string cookie, byte[] body, out string text, string contentType = "application/octet-stream")
    {
        var request = (HttpWebRequest)WebRequest.Create(Url + path);
        request.Method = "POST";
        request.ContentType = contentType;
        if (cookie != null)
            request.Headers[HttpRequestHeader.Cookie] = cookie;
        using (var stream = request.GetRequestStream())
            stream.Write(body ?? new byte[0], 0, body?.Length ?? 0);
        HttpWebResponse response;
        try
        {
            response = (HttpWebResponse)request.GetResponse();
        }
        catch (WebException e) when (e.Response != null)
        {
            response = (HttpWebResponse)e.Response;
        }
        using (response)
        {
            text = new StreamReader(response.GetResponseStream()).ReadToEnd();
            LastCookie = response.Headers[HttpResponseHeader.SetCookie]?.Split(';')[0];
            return response.StatusCode;
        }
    }

    [ThreadStatic] public static string LastCookie;

    public static string SignIn(string user, string password)
    {
        Post("login/", null, System.Text.Encoding.UTF8.GetBytes("username=" + user + "&password=" + password), out _, "application/x-www-form-urlencoded");
        return LastCookie;
    }
}
