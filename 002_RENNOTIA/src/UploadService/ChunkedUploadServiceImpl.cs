using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace RENNOTIA.UploadService
{
    // The chunked upload service: uploaded files and a JSON catalog of them and of the layers made
    // from them, under a storage folder. The calling user comes from the session cookie.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ChunkedUploadService : ISGUpload
    {
        public const string SessionCookie = "SGSession";
        const int PermissionAll = 4, PermissionSite = 6;

        // One uploaded file; Data.CatalogId is set once a layer is imported from it.
        class Entry
        {
            public string UploadId;
            public bool Complete;
            public string Checksum;
            public string Description;
            public string Tags;
            public FileData Data;
        }

        class Catalog
        {
            public long LastCatalogId;
            public List<Entry> Entries = new List<Entry>();
        }

        readonly string storageFolder;
        readonly Catalog catalog;

        // Session cookie value -> user name, filled by the sign-in endpoint.
        public readonly ConcurrentDictionary<string, string> Sessions = new ConcurrentDictionary<string, string>();

        public ChunkedUploadService(string storageFolder)
        {
            this.storageFolder = Directory.CreateDirectory(storageFolder).FullName;
            catalog = File.Exists(CatalogPath) ? JsonConvert.DeserializeObject<Catalog>(File.ReadAllText(CatalogPath)) : new Catalog();
        }

        string CatalogPath => Path.Combine(storageFolder, "catalog.json");

        static long Setting(string name)
        {
            long.TryParse(ConfigurationManager.AppSettings[name], out long value);
            return value;
        }

        string CallingUser()
        {
            var cookies = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Cookie] ?? "";
            foreach (var cookie in cookies.Split(';').Select(c => c.Trim().Split(new[] { '=' }, 2)))
            {
                if (cookie.Length == 2 && cookie[0] == SessionCookie && Sessions.TryGetValue(cookie[1], out var user))
                    return user;
            }
            return null;
        }

        // Answers with an HTTP error status (Mono's WCF has no WebFaultException).
        static T Refuse<T>(HttpStatusCode status, string reason)
        {
            WebOperationContext.Current.OutgoingResponse.StatusCode = status;
            WebOperationContext.Current.OutgoingResponse.StatusDescription = reason;
            return default(T);
        }

        void Save()
        {
            File.WriteAllText(CatalogPath, JsonConvert.SerializeObject(catalog, Formatting.Indented));
        }

        string DataPath(Entry entry)
        {
            return Path.Combine(storageFolder, "files", entry.UploadId, entry.Data.FileName);
        }

        static T Preflight<T>()
        {
            var headers = WebOperationContext.Current.OutgoingResponse.Headers;
            headers["Access-Control-Allow-Origin"] = "*";
            headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            headers["Access-Control-Allow-Headers"] = "Content-Type, Cookie";
            return default(T);
        }

        public void Ping() { }

        public void PingOptions() { Preflight<object>(); }

        public SGUploadCapabilities GetCapabilities()
        {
            return new SGUploadCapabilities { IsZipMultiPartsAllowed = Setting("IsZipMultiPartsAllowed") != 0 };
        }

        public SGUploadCapabilities GetCapabilitiesOptions() { return Preflight<SGUploadCapabilities>(); }

        public string GetNewUploadIdentifier()
        {
            if (CallingUser() == null)
                return Refuse<string>(HttpStatusCode.Unauthorized, "Not signed in");
            return Guid.NewGuid().ToString("N");
        }

        public string GetNewUploadIdentifierOptions() { return Preflight<string>(); }

        public string GetResumeUploadIdentifier(string relativePath)
        {
            var user = CallingUser();
            if (user == null)
                return Refuse<string>(HttpStatusCode.Unauthorized, "Not signed in");
            lock (catalog)
            {
                var unfinished = catalog.Entries.LastOrDefault(e => !e.Complete && e.Data.Owner == user && e.Data.RelativePath == relativePath);
                return unfinished?.UploadId ?? Guid.NewGuid().ToString("N");
            }
        }

        public string GetResumeUploadIdentifierOptions(string relativePath) { return Preflight<string>(); }

        public List<FileData> GetMetaData(string relativePath, string hashcode)
        {
            var user = CallingUser();
            if (user == null)
                return Refuse<List<FileData>>(HttpStatusCode.Unauthorized, "Not signed in");
            lock (catalog)
            {
                return catalog.Entries.Where(e => e.Complete && (e.Checksum == hashcode || e.Data.FileHash == hashcode)
                    && (e.Data.Owner == user || IsAllowed(e.Data.ReadPermission))).Select(e => e.Data).ToList();
            }
        }

        public List<FileData> GetMetaDataOptions(string relativePath, string hashcode) { return Preflight<List<FileData>>(); }

        public List<FileData> UploadSlice(string uploadIden, string relativePath, long sliceStart, long sliceSize,
            long totalSize, string fileHash, long modifiedTicks, string extraParams, Stream stream)
        {
            var user = CallingUser();
            if (user == null)
                return Refuse<List<FileData>>(HttpStatusCode.Unauthorized, "Not signed in");
            // The id names the upload's folder: only ids of the form GetNewUploadIdentifier hands out.
            if (!Guid.TryParseExact(uploadIden, "N", out var parsedIden) || uploadIden != parsedIden.ToString("N"))
                return Refuse<List<FileData>>(HttpStatusCode.BadRequest, "Bad upload identifier");
            Entry entry;
            lock (catalog)
            {
                if (catalog.Entries.Any(e => e.UploadId == uploadIden && e.Data.Owner != user))
                    return Refuse<List<FileData>>(HttpStatusCode.Forbidden, "The upload belongs to another user");
                entry = catalog.Entries.FirstOrDefault(e => e.UploadId == uploadIden && e.Data.RelativePath == relativePath);
                if (entry == null)
                {
                    var extra = string.IsNullOrEmpty(extraParams) ? new JObject() : JObject.Parse(extraParams);
                    entry = new Entry
                    {
                        UploadId = uploadIden,
                        Checksum = (string)extra["checksum"],
                        Data = new FileData { FileName = Path.GetFileName(relativePath), RelativePath = relativePath, OriginalSize = totalSize, FileHash = fileHash, Owner = user }
                    };
                    catalog.Entries.Add(entry);
                }
                if (entry.Complete)
                    return new List<FileData> { entry.Data };
            }

            var path = DataPath(entry);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
            {
                file.Position = sliceStart;
                stream.CopyTo(file);
                if (file.Length > totalSize)
                    file.SetLength(totalSize);
                entry.Data.CurrentSize = file.Length;
            }

            lock (catalog)
            {
                if (entry.Data.CurrentSize == totalSize)
                {
                    string hash;
                    using (var md5 = MD5.Create())
                    using (var file = File.OpenRead(path))
                        hash = BitConverter.ToString(md5.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                    if (!hash.Equals(fileHash, StringComparison.OrdinalIgnoreCase))
                    {
                        catalog.Entries.Remove(entry);
                        File.Delete(path);
                        Save();
                        return Refuse<List<FileData>>(HttpStatusCode.BadRequest, "File hash check failed");
                    }
                    entry.Complete = true;
                    // ImportLayer takes the last listed complete entry: list this one last.
                    catalog.Entries.Remove(entry);
                    catalog.Entries.Add(entry);
                }
                Save();
                return new List<FileData> { entry.Data };
            }
        }

        public List<FileData> UploadSliceOptions(string uploadIden, string relativePath, long sliceStart, long sliceSize,
           long totalSize, string fileHash, long modifiedTicks, string extraParams, Stream stream) { return Preflight<List<FileData>>(); }

        public List<FileData> GetUploadStatus(string uploadIden, string relativePath)
        {
            var user = CallingUser();
            if (user == null)
                return Refuse<List<FileData>>(HttpStatusCode.Unauthorized, "Not signed in");
            lock (catalog)
            {
                return catalog.Entries.Where(e => e.UploadId == uploadIden && e.Data.RelativePath == relativePath && e.Data.Owner == user)
                    .Select(e => e.Data).ToList();
            }
        }

        public List<FileData> GetUploadStatusOptions(string uploadIden, string relativePath) { return Preflight<List<FileData>>(); }

        public List<FileData> ImportLayer(string relativePath, string layerName,
            string description, string tags, string read, string write, string fileType, long blockWidth, string dataFolderId, Stream stream)
        {
            var user = CallingUser();
            if (user == null)
                return Refuse<List<FileData>>(HttpStatusCode.Unauthorized, "Not signed in");
            lock (catalog)
            {
                var entry = catalog.Entries.LastOrDefault(e => e.Complete && e.Data.Owner == user && e.Data.RelativePath == relativePath);
                if (entry == null)
                    return Refuse<List<FileData>>(HttpStatusCode.NotFound, "No uploaded file at " + relativePath);
                long folderId = 0;
                if (!int.TryParse(read, out int readPermission) || !int.TryParse(write, out int writePermission)
                    || !string.IsNullOrEmpty(dataFolderId) && !long.TryParse(dataFolderId, out folderId))
                    return Refuse<List<FileData>>(HttpStatusCode.BadRequest, "read, write and dataFolderId must be numbers");
                var data = entry.Data;
                data.CatalogId = ++catalog.LastCatalogId;
                data.CatalogIdOut = data.CatalogId.ToString();
                data.LayerName = layerName;
                data.LayerType = fileType;
                data.ReadPermission = readPermission;
                data.WritePermission = writePermission;
                data.DataFolderId = folderId;
                entry.Description = description;
                entry.Tags = tags;
                Save();
                return new List<FileData> { data };
            }
        }

        public List<FileData> ImportLayerOptions(string relativePath, string layerName,
        string description, string tags, string read, string write, string fileType, long blockWidth, string dataFolderId, Stream stream) { return Preflight<List<FileData>>(); }

        static bool IsAllowed(int permission)
        {
            return permission == PermissionAll || permission == PermissionSite;
        }

        public UserPermissionsForLayer GetUserPermissionsForLayer(string layerId)
        {
            var user = CallingUser();
            if (user == null)
                return Refuse<UserPermissionsForLayer>(HttpStatusCode.Unauthorized, "Not signed in");
            long.TryParse(layerId, out long id);
            lock (catalog)
            {
                var entry = catalog.Entries.FirstOrDefault(e => e.Data.CatalogId == id && id != 0);
                if (entry == null)
                    return new UserPermissionsForLayer { LayerId = id };
                var data = entry.Data;
                return new UserPermissionsForLayer
                {
                    LayerExists = true,
                    LayerId = id,
                    LayerDescription = entry.Description,
                    ReadPermission = data.ReadPermission,
                    ReadAllowed = data.Owner == user || IsAllowed(data.ReadPermission),
                    WritePermission = data.WritePermission,
                    WriteAllowed = data.Owner == user || IsAllowed(data.WritePermission)
                };
            }
        }

        public UserPermissionsForLayer GetUserPermissionsForLayerOptions(string layerId) { return Preflight<UserPermissionsForLayer>(); }

        public StorageStatus GetStorageStatus()
        {
            var user = CallingUser();
            if (user == null)
                return Refuse<StorageStatus>(HttpStatusCode.Unauthorized, "Not signed in");
            lock (catalog)
            {
                var stored = catalog.Entries.Where(e => e.Complete).ToList();
                return new StorageStatus
                {
                    UserStorage = Storage(Setting("UserStorageLimit"), stored.Where(e => e.Data.Owner == user).Sum(e => e.Data.OriginalSize)),
                    SiteStorage = Storage(Setting("SiteStorageLimit"), stored.Sum(e => e.Data.OriginalSize))
                };
            }
        }

        public StorageStatus GetStorageStatusOptions() { return Preflight<StorageStatus>(); }

        // Bytes used against a limit in bytes (none when the limit is 0).
        static StorageItem Storage(long limit, long used)
        {
            var item = new StorageItem { IsLimited = limit > 0, StorageLimit = limit, CurrentStorage = used, CurrentStorageDescription = Describe(used) };
            if (item.IsLimited)
            {
                item.StorageLimitDescription = Describe(limit);
                item.RemainingStorage = Math.Max(0, limit - used);
                item.RemainingStorageDescription = Describe((long)item.RemainingStorage);
                item.RemainingStoragePercentage = 100.0 * item.RemainingStorage / limit;
            }
            return item;
        }

        static string Describe(long bytes)
        {
            return (bytes / 1048576.0).ToString("0.##") + " MB";
        }
    }
}
