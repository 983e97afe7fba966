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
        Storage = NewFolder();
        Url = Start(Storage);
    }

    public static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    // Starts a host over a storage folder on a free loopback port; answers its URL.
    public static string Start(string storage)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        File.WriteAllText(Path.Combine(storage, "users.txt"), "alice:secret\nbob:pw\n");
        UploadHost.Start(url, storage);
        return url;
    }

    // Posts to the service (or to the sign-in endpoint) of the first host, or of the host that
    // the path names; answers the status and the text.
    public static HttpStatusCode Post(string path, string cookie, byte[] body, out string text, string contentType = "application/octet-stream")
    {
        var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Url), path));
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

    public static string SignIn(string user, string password, string url = "")
    {
        Post(url + "login/", null, System.Text.Encoding.UTF8.GetBytes("username=" + user + "&password=" + password), out _, "application/x-www-form-urlencoded");
        return LastCookie;
    }
}
