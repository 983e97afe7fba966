// Does the part of the program that loads UploadServiceAPI: signs in, connects, hands over its
// event sink as an IUnknown pointer, uploads a file and prints the events and the query answers.
// Usage: UploadExample.exe <server url> <user> <password> <file>
using System;
using System.Runtime.InteropServices;
using System.Threading;
using RENNOTIA.UploadServiceAPI;

class Program : IUploadComEvents
{
    readonly ManualResetEvent done = new ManualResetEvent(false);
    string catalogId;

    public void OnError(int id, string errorMessage)
    {
        Console.WriteLine("Upload " + id + " failed: " + errorMessage);
        done.Set();
    }

    public void OnFinished(int id, string catalogId)
    {
        Console.WriteLine("Upload " + id + " finished: catalog id " + catalogId);
        this.catalogId = catalogId;
        done.Set();
    }

    public void OnProgress(int id, double progress)
    {
        Console.WriteLine("Upload " + id + ": " + progress.ToString("0") + "%");
    }

    static int Main(string[] args)
    {
        ISGLoginHelper login = new SGLoginHelper();
        var cookie = login.LoginSG(args[1], args[2], args[0].TrimEnd('/') + "/login/");
        if (cookie == null)
        {
            Console.WriteLine("Sign-in failed: " + login.LastError);
            return 1;
        }
        Console.WriteLine("Signed in as " + login.ConnectedUsername + " (server " + login.SGVersion + ")");

        var sink = new Program();
        ISGUploadManager manager = new SGUploadManager();
        manager.Connect(cookie, args[0]);
        manager.EventsInterface = Marshal.GetIUnknownForObject(sink).ToInt64();
        manager.BeginUpload(args[3], args[3], System.IO.Path.GetFileNameWithoutExtension(args[3]), "Uploaded by the example", "example",
            UploadPermission.ALL, UploadPermission.PRIVATE);
        sink.done.WaitOne();
        if (sink.catalogId == null)
            return 2;

        Console.WriteLine("Info: " + manager.GetInfo(args[3]));
        Console.WriteLine("Permissions: " + manager.GetUserPermissionsForLayer(sink.catalogId));
        Console.WriteLine("Owner: " + manager.IsUserOwnerOfLayer(sink.catalogId));
        Console.WriteLine("Storage: " + manager.GetStorageStatus());
        manager.Disconnect();
        return 0;
    }
}
