/*
 * Drives the upload manager end to end against the test server, with the test class itself
 * registered as the manager's event sink. Each event callback becomes a text line in a blocking
 * queue, and the helpers read that queue in order. Upload starts a transfer, counts the "progress"
 * lines, and expects a "finished" line carrying the catalog id. Connect must run first in every
 * test, since it signs in, connects and hooks up the events. The expected progress counts fit
 * 65536-byte slices, the slice size the tests also use when they put a first slice on the server
 * directly.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using RENNOTIA.UploadServiceAPI;
using Xunit;

public class UploadManagerTests : IUploadComEvents
{
    /// <summary>
    /// Shared between the callbacks, which add to it, and Next, which takes from it with a timeout;
    /// events stay in arrival order.
    /// </summary>
    readonly BlockingCollection<string> events = new BlockingCollection<string>();

    public void OnError(int id, string errorMessage) { events.Add("error " + errorMessage); }
    public void OnFinished(int id, string catalogId) { events.Add("finished " + catalogId); }
    public void OnProgress(int id, double progress) { events.Add("progress " + progress); }

    // Signs in through the login helper and connects a manager whose events come to this test.
    ISGUploadManager Connect(string user, string password)
    {
        ISGLoginHelper login = new SGLoginHelper();
        var cookie = login.LoginSG(user, password, Server.Url + "login/");
        Assert.Equal(user, login.ConnectedUsername);
        ISGUploadManager manager = new SGUploadManager();
        manager.Connect(cookie, Server.Url);
        Assert.True(manager.IsConnected);
        // Hands the manager this object's IUnknown pointer as a number, so the manager's
        // OnProgress, OnFinished and OnError calls land in the queue; it is set only after Connect
        // succeeds.
        manager.EventsInterface = Marshal.GetIUnknownForObject(this).ToInt64();
        return manager;
    }

    static string NewFile(int size)
    {
        var path = Path.Combine(Server.Storage, Guid.NewGuid().ToString("N") + ".bin");
        var data = new byte[size];
        new Random().NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    string Upload(ISGUploadManager manager, string path, out int progressEvents)
    {
        manager.BeginUpload(path, path, "Layer", "Test layer", "t", UploadPermission.ALL, UploadPermission.PRIVATE);
        progressEvents = 0;
        string next;
        // Progress lines are counted until the first other event; an error event also ends the
        // loop and then fails the StartsWith check, which shows its message.
        while ((next = Next()).StartsWith("progress"))
            progressEvents++;
        Assert.StartsWith("finished ", next);
        // Returns the text after "finished ", the catalog id as the event sent it.
        return next.Substring("finished ".Length);
    }

    string Next(int timeout = 30000)
    {
        // Fails the test with "no event" if nothing arrives within the timeout, 30 seconds by
        // default.
        Assert.True(events.TryTake(out var next, timeout), "no event");
        return next;
    }

    [Fact]
    public void WrongPasswordGivesLastErrorAndNoCookie()
    {
        ISGLoginHelper login = new SGLoginHelper();
        Assert.NotNull(login.LoginSG("alice", "secret", Server.Url + "login/"));
        // A failed login after a successful one answers no cookie, and it also clears the user
        // name and version left by the earlier login.
        Assert.Null(login.LoginSG("alice", "wrong", Server.Url + "login/"));
        Assert.Contains("401", login.LastError);
        Assert.Null(login.ConnectedUsername);
        Assert.Null(login.SGVersion);
        // A cookie the server never issued is refused already at Connect.
        Assert.Throws<UnauthorizedAccessException>(() => new SGUploadManager().Connect("SGSession=forged", Server.Url));
    }

    [Fact]
    public void FileUploadsInSlicesAndTheSameFileIsReused()
    {
        var manager = Connect("alice", "secret");
        var path = NewFile(200 * 1024);

        var catalogId = Upload(manager, path, out int slices);
        // 200 * 1024 = 204800 bytes; at 65536 bytes a slice, that is 3 full slices and one of 4096
        // bytes, so 4 progress events.
        Assert.Equal(4, slices);
        Assert.Contains("\"CatalogId\":" + catalogId, manager.GetInfo(path));

        // Uploading the unchanged file again gives the same catalog id with no progress events, so
        // no slice is sent.
        Assert.Equal(catalogId, Upload(manager, path, out slices));
        Assert.Equal(0, slices);
    }

    // Puts the first slice of a file on the server, as an upload broken off after it; answers the upload id.
    static string FirstSliceOnServer(string cookie, string path)
    {
        var data = File.ReadAllBytes(path);
        var id = (string)UploadServiceTests.Call(cookie, "GetNewUploadIdentifier");
        // Sends bytes 0 to 65535 with the whole file's size and hash, then stops, which leaves the
        // upload incomplete on the server.
        UploadServiceTests.Call(cookie, UploadServiceTests.Slice(id, Path.GetFileName(path), data, 0, 65536, UploadServiceTests.Md5(data)), data.Take(65536).ToArray());
        return id;
    }

    [Fact]
    public void UploadHalfOnTheServerIsContinuedOnlyForTheSameFile()
    {
        var cookie = Server.SignIn("alice", "secret");
        var manager = Connect("alice", "secret");
        var path = NewFile(256 * 1024);
        var id = FirstSliceOnServer(cookie, path);

        // Another file under the name of the broken-off upload starts a new upload from its start.
        var other = Path.Combine(Directory.CreateDirectory(Path.Combine(Server.Storage, "other")).FullName, Path.GetFileName(path));
        File.Copy(NewFile(100 * 1024), other);
        var otherLayer = Upload(manager, other, out int progressEvents);
        // The other file has the same name in another folder and different random content; 102400
        // bytes take 2 slices, so there are 2 progress events.
        Assert.Equal(2, progressEvents);

        // The broken-off file itself continues where it stopped and becomes its own layer.
        manager.BeginUpload(path, path, "Layer", "", "", UploadPermission.PRIVATE, UploadPermission.PRIVATE);
        // 65536 of 262144 bytes were already on the server; each further slice adds 25 percent, so
        // progress starts at 50.
        Assert.Equal("progress 50", Next());
        Assert.Equal("progress 75", Next());
        Assert.Equal("progress 100", Next());
        var layer = Next().Substring("finished ".Length);
        // The server file sits under the id of the broken-off upload, which shows the upload was
        // continued and not restarted.
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(Server.Storage, "files", id, Path.GetFileName(path))));
        // The trailing comma makes the match exact, so an id that only begins with the expected
        // digits does not pass.
        Assert.Contains("\"CatalogId\":" + layer + ",", manager.GetInfo(path));
        Assert.Contains("\"CatalogId\":" + otherLayer + ",", manager.GetInfo(other));
    }

    [Fact]
    public void PauseHoldsTheUploadUntilCleared()
    {
        var manager = Connect("alice", "secret");
        manager.Pause = true;
        manager.BeginUpload(NewFile(1000), null, "Layer", "", "", UploadPermission.PRIVATE, UploadPermission.PRIVATE);

        // While paused, no event may arrive within 1.5 seconds.
        Assert.False(events.TryTake(out _, 1500));
        manager.Pause = false;
        // The 1000-byte file fits in one slice, so a single progress event of 100 follows.
        Assert.StartsWith("progress 100", Next());
        Assert.StartsWith("finished ", Next());
    }

    [Fact]
    public void OnlyTheOwnerOwnsTheLayer()
    {
        var catalogId = Upload(Connect("alice", "secret"), NewFile(100), out _);

        // Each check uses a fresh connection; only the user who uploaded the layer is its owner.
        Assert.True(Connect("alice", "secret").IsUserOwnerOfLayer(catalogId));
        Assert.False(Connect("bob", "pw").IsUserOwnerOfLayer(catalogId));
    }
}
