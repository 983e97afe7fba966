/*
 * Stand-in for the server program that hosts the upload service, which is not rebuilt. It hosts
 * ChunkedUploadService at <url>upload/ with a storage folder, and a plain sign-in endpoint at
 * <url>login/: a POST of "username=...&password=..." (form-encoded) is checked against the lines
 * "user:password" of <storage>/users.txt; it answers {"UserName":..,"Version":..} and the session
 * cookie, or 401. Usage: UploadHost.exe http://127.0.0.1:PORT/ <storage folder>
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using System.Web;
using RENNOTIA.UploadService;

[ServiceContract]
public interface ISignIn
{
    [OperationContract, WebInvoke(Method = "POST", UriTemplate = "")]
    Stream Login(Stream form);
}

[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
public class UploadHost : ISignIn
{
    public const string Version = "1.0-stand-in";
    readonly ChunkedUploadService service;
    readonly string storageFolder;

    UploadHost(ChunkedUploadService service, string storageFolder)
    {
        this.service = service;
        this.storageFolder = storageFolder;
    }

    static void Main(string[] args)
    {
        Start(args[0], args[1]);
        Console.WriteLine("Upload service at " + args[0] + "upload/, sign-in at " + args[0] + "login/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Start(string url, string storageFolder)
    {
        var service = new ChunkedUploadService(storageFolder);
        new WebServiceHost(service, new Uri(url + "upload/")).Open();
        new WebServiceHost(new UploadHost(service, storageFolder), new Uri(url + "login/")).Open();
    }

    public Stream Login(Stream body)
    {
        var form = HttpUtility.ParseQueryString(new StreamReader(body).ReadToEnd());
        var users = File.ReadAllLines(Path.Combine(storageFolder, "users.txt"));
        var response = WebOperationContext.Current.OutgoingResponse;
        string answer;
        if (form["username"] != null && users.Contains(form["username"] + ":" + form["password"]))
        {
            var session = Guid.NewGuid().ToString("N");
            service.Sessions[session] = form["username"];
            response.Headers["Set-Cookie"] = ChunkedUploadService.SessionCookie + "=" + session + "; Path=/";
            response.ContentType = "application/json";
            answer = "{\"UserName\":\"" + HttpUtility.JavaScriptStringEncode(form["username"]) + "\",\"Version\":\"" + Version + "\"}";
        }
        else
        {
            response.StatusCode = HttpStatusCode.Unauthorized;
            response.ContentType = "text/plain";
            answer = "Wrong user name or password";
        }
        return new MemoryStream(Encoding.UTF8.GetBytes(answer));
    }
}
