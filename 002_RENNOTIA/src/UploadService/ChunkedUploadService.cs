/*
 * Declares the serializable data-contract types that describe layer permissions, upload
 * capabilities, uploaded file metadata and storage quotas. Each class is a plain property bag
 * marked for data-contract serialization, with no logic, shared state or required call order;
 * nesting is the only link between them, as FileData holds further FileData items and
 * StorageStatus holds StorageItem values.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;
using System.Web;

/// <summary>
/// This type is declared outside the namespace, so it lives in the global namespace. Read and write
/// each carry an int level and a bool flag, and nothing here keeps the two consistent.
/// </summary>
[DataContract]
public class UserPermissionsForLayer
{
    [DataMember]
    public bool LayerExists { get; set; }
    [DataMember]
    public Int64 LayerId { get; set; }
    [DataMember]
    public string LayerDescription { get; set; }
    [DataMember]
    public int ReadPermission { get; set; }
    [DataMember]
    public bool ReadAllowed { get; set; }
    [DataMember]
    public int WritePermission { get; set; }
    [DataMember]
    public bool WriteAllowed { get; set; }
}

namespace RENNOTIA.UploadService
{
    /// <summary>
    /// If this member is missing from incoming data, deserialization leaves it at false.
    /// </summary>
    [DataContract]
    public class SGUploadCapabilities
    {
        [DataMember]
        public bool IsZipMultiPartsAllowed { get; set; }
    }

    /// <summary>
    /// RelativeItems makes this a tree. A FileData must not appear inside its own RelativeItems,
    /// because the contract does not set IsReference and the serializer rejects cycles.
    /// </summary>
    [DataContract]
    public class FileData
    {
        [DataMember]
        public string FileName { get; set; }
        [DataMember]
        public string RelativePath{ get; set; }
        [DataMember]
        public long CurrentSize { get; set; }
        [DataMember]
        public long OriginalSize { get; set; }
        [DataMember]
        public string FileHash { get; set; }
        [DataMember]
        public long CatalogId { get; set; }
        [DataMember]
        public string CatalogIdOut { get; set; }
        [DataMember]
        public string Owner { get; set; }
        [DataMember]
        public int ReadPermission { get; set; }
        [DataMember]
        public int WritePermission { get; set; }
        [DataMember]
        public string LayerType { get; set; }
        [DataMember]
        public List<FileData> RelativeItems { get; set; }
        [DataMember]
        public string LayerName { get; set; }
        [DataMember]
        public Int64 DataFolderId { get; set; }
        [DataMember]
        public Boolean ExtractZipInProgress { get; set; }
    }

    /// <summary>
    /// Any of the three levels may be null when not set.
    /// </summary>
    [DataContract]
    public class StorageStatus
    {
        [DataMember]
        public StorageItem UserStorage { get; set; }
        [DataMember]
        public StorageItem GroupStorage { get; set; }
        [DataMember]
        public StorageItem SiteStorage { get; set; }
    }

    /// <summary>
    /// The remaining and percentage values are stored fields rather than computed ones, so their
    /// agreement with the limit and current values depends on whoever fills them.
    /// </summary>
    [DataContract]
    public class StorageItem
    {
        [DataMember]
        public Boolean IsLimited { get; set; }
        [DataMember]
        public double StorageLimit { get; set; }
        [DataMember]
        public string StorageLimitDescription { get; set; }

        [DataMember]
        public double CurrentStorage { get; set; }
        [DataMember]
        public string CurrentStorageDescription { get; set; }

        [DataMember]
        public double RemainingStorage { get; set; }
        [DataMember]
        public string RemainingStorageDescription { get; set; }
        [DataMember]
        public double RemainingStoragePercentage { get; set; }

    }

}
