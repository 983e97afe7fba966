using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RENNOTIA.UploadServiceAPI
{
    // Uploads files to the upload service (ISGUpload at <sgUrl>upload/) in slices, on background
    // threads, and reports to the caller's IUploadComEvents sink.
    [ComVisible(true)]
    [Guid(GUIDS._ISGUploadManager)]
    [ClassInterface(ClassInterfaceType.None)]
    public class SGUploadManager : ISGUploadManager
    {
        const int SliceSize = 64 * 1024;
        string cookie;
        string serviceUrl;
        bool windowsAuthentication;
        IUploadComEvents events;
        int lastUploadId;

        public Int64 EventsInterface
        {
            set { events = value == 0 ? null : (IUploadComEvents)Marshal.GetObjectForIUnknown(new IntPtr(value)); }
        }

        public bool IsConnected { get; private set; }

        public bool Pause { get; set; }

        public void Connect(string cookie, string sgUrl, bool forPublish = true)
        {
            Open(cookie, sgUrl, false);
        }

        public void ConnectWinAuth(string sgUrl)
        {
            Open(null, sgUrl, true);
        }

        void Open(string sessionCookie, string sgUrl, bool windows)
        {
            cookie = sessionCookie;
            serviceUrl = sgUrl.TrimEnd('/') + "/upload/";
            windowsAuthentication = windows;
            var validation = ValidateCookie();
            IsConnected = validation == CookieValidationEnum.Valid;
            if (!IsConnected)
                throw new UnauthorizedAccessException("Cannot connect to " + serviceUrl + ": " + validation);
        }

        CookieValidationEnum ValidateCookie()
        {
            try
            {
                Post("GetStorageStatus");
                return CookieValidationEnum.Valid;
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                return CookieValidationEnum.NotValid;
            }
            catch (WebException)
            {
                return CookieValidationEnum.UploadNotAvailable;
            }
        }

        public void Disconnect()
        {
            cookie = null;
            IsConnected = false;
        }

        string Post(string operation, byte[] body = null)
        {
            return Http.Post(serviceUrl + operation, cookie, body ?? new byte[0], "application/octet-stream", windowsAuthentication, out _);
        }

        // The file's identity on the server: MD5 of its bytes, followed by extraChecksumId when given.
        static string Checksum(string path, string extraChecksumId)
        {
            using (var md5 = MD5.Create())
            using (var file = File.OpenRead(path))
            {
                var buffer = new byte[SliceSize];
                int read;
                while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    md5.TransformBlock(buffer, 0, read, null, 0);
                var extra = Encoding.UTF8.GetBytes(extraChecksumId ?? "");
                md5.TransformFinalBlock(extra, 0, extra.Length);
                return BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        static string Query(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        public int BeginUpload(string path, string sourceToChecksum, string layerName,
            string description, string tags, UploadPermission readPerms,
            UploadPermission writePerm, bool forceNewCatalog = false,
            FileType fileType = FileType.AUTO, long blockWidth = 0, string extraChecksumId = null, string dataFolderId = null, string existingFlyId = null, string flyContainedLayersArray = null, string zipContainedFilesArray = null)
        {
            int id = Interlocked.Increment(ref lastUploadId);
            new Thread(() =>
            {
                try
                {
                    var relativePath = Query(Path.GetFileName(path));
                    var checksum = Checksum(sourceToChecksum ?? path, extraChecksumId);
                    if (!forceNewCatalog)
                    {
                        var known = JArray.Parse(Post("GetMetaData?relativePath=" + relativePath + "&hashcode=" + checksum))
                            .FirstOrDefault(file => (long)file["CatalogId"] != 0);
                        if (known != null)
                        {
                            events?.OnFinished(id, known["CatalogId"].ToString());
                            return;
                        }
                    }

                    var extraParams = Query(new JObject { ["checksum"] = checksum, ["existingFlyId"] = existingFlyId,
                        ["flyContainedLayersArray"] = flyContainedLayersArray, ["zipContainedFilesArray"] = zipContainedFilesArray }.ToString(Newtonsoft.Json.Formatting.None));
                    var hash = Checksum(path, null);
                    using (var file = File.OpenRead(path))
                    {
                        var uploadId = JToken.Parse(Post("GetResumeUploadIdentifier?relativePath=" + relativePath)).ToString();
                        var status = JArray.Parse(Post("GetUploadStatus?uploadIden=" + uploadId + "&relativePath=" + relativePath)).FirstOrDefault();
                        // An unfinished upload of another file under the same name is not continued.
                        if (status != null && (string)status["FileHash"] != hash)
                        {
                            uploadId = JToken.Parse(Post("GetNewUploadIdentifier")).ToString();
                            status = null;
                        }
                        var sent = (long?)status?["CurrentSize"] ?? 0;
                        do
                        {
                            while (Pause)
                                Thread.Sleep(100);
                            var slice = new byte[Math.Min(SliceSize, file.Length - sent)];
                            file.Position = sent;
                            file.Read(slice, 0, slice.Length);
                            var answer = JArray.Parse(Post("UploadSlice?uploadIden=" + uploadId + "&relativePath=" + relativePath + "&sliceStart=" + sent
                                + "&sliceSize=" + slice.Length + "&totalSize=" + file.Length + "&fileHash=" + hash + "&modifiedTicks=" + File.GetLastWriteTimeUtc(path).Ticks
                                + "&extraParams=" + extraParams, slice));
                            sent = (long)answer[0]["CurrentSize"];
                            events?.OnProgress(id, file.Length == 0 ? 100 : 100.0 * sent / file.Length);
                        } while (sent < file.Length);
                    }

                    var layer = JArray.Parse(Post("ImportLayer?relativePath=" + relativePath + "&layerName=" + Query(layerName) + "&description=" + Query(description)
                        + "&tags=" + Query(tags) + "&read=" + (int)readPerms + "&write=" + (int)writePerm + "&fileType=" + fileType + "&blockWidth=" + blockWidth
                        + "&dataFolderId=" + Query(dataFolderId)))[0];
                    events?.OnFinished(id, layer["CatalogId"].ToString());
                }
                catch (Exception e)
                {
                    events?.OnError(id, e.Message);
                }
            }) { IsBackground = true }.Start();
            return id;
        }

        public string GetInfo(string fullPath, string extraChecksumId = null)
        {
            return Post("GetMetaData?relativePath=" + Query(Path.GetFileName(fullPath)) + "&hashcode=" + Checksum(fullPath, extraChecksumId));
        }

        public string GetUserPermissionsForLayer(string layerId)
        {
            return Post("GetUserPermissionsForLayer?layerId=" + Query(layerId));
        }

        // The service lets only the owner write to a layer whose write permission is not open to all.
        public bool IsUserOwnerOfLayer(string layer)
        {
            var permissions = JObject.Parse(GetUserPermissionsForLayer(layer));
            return (bool)permissions["LayerExists"] && (bool)permissions["WriteAllowed"];
        }

        public string GetStorageStatus()
        {
            return Post("GetStorageStatus");
        }
    }
}
