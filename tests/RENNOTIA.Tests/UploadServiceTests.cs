/*
 * Talks to the upload service over plain HTTP, without the manager, and checks its resumable slice
 * upload, hash checks, access rules, layer import, catalog persistence and CORS preflights. Call
 * posts an operation with the session cookie and parses the JSON answer. Slice and ImportLayer
 * build the query strings, and UploadLayer chains a new id, one slice and an import. The manager
 * tests also use these internal helpers to put a half upload on the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;

public class UploadServiceTests
{
    /// <summary>
    /// Lower-case hex of the MD5 with the dashes removed, 32 characters, the form sent as fileHash.
    /// </summary>
    internal static string Md5(byte[] data)
    {
        using (var md5 = MD5.Create())
            return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    internal static JToken Call(string cookie, string operation, byte[] body = null, string url = "")
    {
        // Any status other than 200 fails the test here, so callers expecting a refusal use
        // Server.Post directly; an empty url means the shared server, otherwise a started server's
        // address.
        Assert.Equal(HttpStatusCode.OK, Server.Post(url + "upload/" + operation, cookie, body, out var text));
        return JToken.Parse(text);
    }

    internal static string Slice(string id, string path, byte[] data, int start, int size, string hash)
    {
        // Values are joined unescaped, which lets a test pass an id that is already
        // percent-encoded; totalSize is always the whole data length and fileHash the whole file's
        // hash, whatever slice is sent.
        return "UploadSlice?uploadIden=" + id + "&relativePath=" + path + "&sliceStart=" + start + "&sliceSize=" + size
            + "&totalSize=" + data.Length + "&fileHash=" + hash + "&modifiedTicks=0&extraParams=";
    }

    // Uploads data in one slice and imports it as a layer; answers the layer's catalog id.
    internal static long UploadLayer(string cookie, string path, byte[] data, string url = "")
    {
        var id = (string)Call(cookie, "GetNewUploadIdentifier", null, url);
        Call(cookie, Slice(id, path, data, 0, data.Length, Md5(data)), data, url);
        // The import answers an array; its first element carries the new catalog id.
        return (long)Call(cookie, ImportLayer(path, "4"), null, url)[0]["CatalogId"];
    }

    static string ImportLayer(string path, string read)
    {
        // Only read varies, so a test can pass a value that is no number; write and the other
        // fields are fixed.
        return "ImportLayer?relativePath=" + path + "&layerName=Layer&description=Test layer&tags=t&read=" + read + "&write=2&fileType=1&blockWidth=0&dataFolderId=";
    }

    [Fact]
    public void FileSentInTwoSlicesResumesAndIsStoredWithItsHashChecked()
    {
        var cookie = Server.SignIn("alice", "secret");
        // 3000 bytes counting 0 to 255 over and over, sent as 1000 bytes and then 2000 bytes.
        var data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        var path = Guid.NewGuid().ToString("N") + ".bin";
        var id = (string)Call(cookie, "GetNewUploadIdentifier");

        Call(cookie, Slice(id, path, data, 0, 1000, Md5(data)), data.Take(1000).ToArray());
        // A half upload is found again by its relative path alone.
        Assert.Equal(id, (string)Call(cookie, "GetResumeUploadIdentifier?relativePath=" + path));
        var status = Call(cookie, "GetUploadStatus?uploadIden=" + id + "&relativePath=" + path)[0];
        Assert.Equal(1000, (long)status["CurrentSize"]);

        var done = Call(cookie, Slice(id, path, data, 1000, 2000, Md5(data)), data.Skip(1000).ToArray())[0];
        Assert.Equal(3000, (long)done["CurrentSize"]);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Server.Storage, "files", id, path)));
        // Once the upload is complete it is no longer offered for resuming, so a new id comes
        // back.
        Assert.NotEqual(id, (string)Call(cookie, "GetResumeUploadIdentifier?relativePath=" + path));
    }

    [Fact]
    public void WrongHashIsRefusedAndSignInIsRequired()
    {
        var cookie = Server.SignIn("alice", "secret");
        var data = new byte[] { 1, 2, 3 };
        var id = (string)Call(cookie, "GetNewUploadIdentifier");

        // The hash is of the single byte 9, not of the data, so the slice is refused and, as the
        // next line checks, no status is kept.
        Assert.Equal(HttpStatusCode.BadRequest, Server.Post("upload/" + Slice(id, "bad.bin", data, 0, 3, Md5(new byte[] { 9 })), cookie, data, out _));
        Assert.Empty(Call(cookie, "GetUploadStatus?uploadIden=" + id + "&relativePath=bad.bin"));

        Assert.Null(Server.SignIn("alice", "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, Server.Post("upload/GetNewUploadIdentifier", "SGSession=forged", null, out _));

        // An id that is no upload identifier, or only in another spelling, and another user's upload, are refused.
        var outside = Guid.NewGuid().ToString("N") + ".bin";
        // The id decodes to a relative path that climbs out of the storage folder; the check after
        // it makes sure nothing landed beside that folder.
        Assert.Equal(HttpStatusCode.BadRequest, Server.Post("upload/" + Slice("..%2F..%2Fx", outside, data, 0, 3, Md5(data)), cookie, data, out _));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Server.Storage), "x", outside)));
        var part = data.Take(2).ToArray();
        Call(cookie, Slice(id, "mine.bin", data, 0, 2, Md5(data)), part);
        // A second user sending to the first user's upload is refused, and the same id in upper
        // case is not accepted as an id at all; either way the file keeps the owner's two bytes.
        Assert.Equal(HttpStatusCode.Forbidden, Server.Post("upload/" + Slice(id, "mine.bin", data, 0, 2, Md5(data)), Server.SignIn("bob", "pw"), new byte[] { 7, 7 }, out _));
        Assert.Equal(HttpStatusCode.BadRequest, Server.Post("upload/" + Slice(id.ToUpperInvariant(), "mine.bin", data, 0, 2, Md5(data)), Server.SignIn("bob", "pw"), new byte[] { 7, 7 }, out _));
        Assert.Equal(part, File.ReadAllBytes(Path.Combine(Server.Storage, "files", id, "mine.bin")));

        // A layer whose permissions are no numbers is not imported.
        var layer = Guid.NewGuid().ToByteArray();
        Call(cookie, Slice((string)Call(cookie, "GetNewUploadIdentifier"), "layer.bin", layer, 0, layer.Length, Md5(layer)), layer);
        Assert.Equal(HttpStatusCode.BadRequest, Server.Post("upload/" + ImportLayer("layer.bin", "abc"), cookie, null, out _));
        // The uploaded file is known by its hash but, without an import, has catalog id 0.
        Assert.Equal(0, (long)Call(cookie, "GetMetaData?relativePath=layer.bin&hashcode=" + Md5(layer)).Single()["CatalogId"]);
    }

    [Fact]
    public void ImportedLayerIsFoundByHashWithPermissionsAndStorage()
    {
        var alice = Server.SignIn("alice", "secret");
        var bob = Server.SignIn("bob", "pw");
        var data = Guid.NewGuid().ToByteArray();
        // Storage use is read first so that the later check compares a difference, not a total
        // that other uploads by the same user also change.
        var usedBefore = (double)Call(alice, "GetStorageStatus")["UserStorage"]["CurrentStorage"];

        var catalogId = UploadLayer(alice, "layer.bin", data);

        var found = Call(alice, "GetMetaData?relativePath=layer.bin&hashcode=" + Md5(data)).Single();
        Assert.Equal(catalogId, (long)found["CatalogId"]);
        Assert.Equal("alice", (string)found["Owner"]);

        var owner = Call(alice, "GetUserPermissionsForLayer?layerId=" + catalogId);
        Assert.True((bool)owner["LayerExists"] && (bool)owner["ReadAllowed"] && (bool)owner["WriteAllowed"]);
        var other = Call(bob, "GetUserPermissionsForLayer?layerId=" + catalogId);
        // The layer was imported with read "4" and write "2": another user may read but not write,
        // while the owner may do both.
        Assert.True((bool)other["ReadAllowed"]);
        Assert.False((bool)other["WriteAllowed"]);
        // An id that no layer has been given reports LayerExists false rather than an error.
        Assert.False((bool)Call(bob, "GetUserPermissionsForLayer?layerId=999999")["LayerExists"]);

        // The 16 data bytes raise the stored total by exactly 16.
        Assert.Equal(usedBefore + data.Length, (double)Call(alice, "GetStorageStatus")["UserStorage"]["CurrentStorage"]);

        // A new service over the same storage folder reads the catalog back.
        var storage = Server.NewFolder();
        var first = Server.Start(storage);
        catalogId = UploadLayer(Server.SignIn("alice", "secret", first), "layer.bin", data, first);
        // A second service, started on the same folder after the first one imported the layer,
        // must find it with the same catalog id.
        var second = Server.Start(storage);
        found = Call(Server.SignIn("alice", "secret", second), "GetMetaData?relativePath=layer.bin&hashcode=" + Md5(data), null, second).Single();
        Assert.Equal(catalogId, (long)found["CatalogId"]);
    }

    [Fact]
    public void PreflightsOfEveryRouteAnswerWithTheCorsHeaders()
    {
        foreach (var route in new[] { "GetCapabilities", ImportLayer("layer.bin", "4"), "GetUserPermissionsForLayer?layerId=1", "GetStorageStatus" })
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Server.Url), "upload/" + route));
            request.Method = "OPTIONS";
            // GetResponse throws on an error status, so each preflight must also succeed.
            using (var response = (HttpWebResponse)request.GetResponse())
                Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
        }
    }
}
