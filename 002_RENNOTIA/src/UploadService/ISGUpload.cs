/*
 * Declares the WCF web-HTTP contract of the upload service. It covers ping and capability queries,
 * issuing new or resumed upload identifiers, pushing file slices as raw request bodies, polling
 * upload status, importing a layer, and reading layer permissions and storage status. Each
 * operation after the Ping pair has an OPTIONS twin bound to the same UriTemplate, so an OPTIONS
 * request to any of those paths is dispatched to its own handler rather than failing to match.
 * Arguments are bound from the URI query, and operations that set ResponseFormat return JSON.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Configuration;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;

namespace RENNOTIA.UploadService
{
    /// <summary>
    /// Attribute values on each operation are the routing table. Changing a Name, Method or
    /// UriTemplate changes the URL or verb that clients must use.
    /// </summary>
    [ServiceContract]
    interface ISGUpload
    {
        /// <summary>
        /// With no UriTemplate, WCF uses the operation name as the path. Ping answers GET on "Ping"
        /// and PingOptions answers OPTIONS on "PingOptions", so unlike the later pairs these two do
        /// not share a path.
        /// </summary>
        [OperationContract(Name = "Ping"), WebInvoke(Method = "GET")]
        void Ping();

        [OperationContract(Name = "PingOptions"), WebInvoke(Method = "OPTIONS")]
        void PingOptions();

        /// <summary>
        /// GetCapabilities and its OPTIONS twin share the "GetCapabilities" path and differ only by
        /// HTTP method.
        /// </summary>
        [OperationContract(Name = "GetCapabilities"), WebInvoke(Method = "GET",
             UriTemplate = "GetCapabilities", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        SGUploadCapabilities GetCapabilities();

        [OperationContract(Name = "GetCapabilitiesOptions"), WebInvoke(Method = "OPTIONS",
             UriTemplate = "GetCapabilities", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        SGUploadCapabilities GetCapabilitiesOptions();

        /// <summary>
        /// Takes no arguments and reads no body; the identifier comes back as a JSON-encoded
        /// string.
        /// </summary>
        [OperationContract(Name = "GetNewUploadIdentifier"), WebInvoke(Method = "POST",
              UriTemplate = "GetNewUploadIdentifier", ResponseFormat = WebMessageFormat.Json)]
        string GetNewUploadIdentifier();

        [OperationContract(Name = "GetNewUploadIdentifierOptions"), WebInvoke(Method = "OPTIONS",
              UriTemplate = "GetNewUploadIdentifier", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string GetNewUploadIdentifierOptions();

        /// <summary>
        /// The relativePath value is bound by name from the query string; the path has no other
        /// variables.
        /// </summary>
        [OperationContract(Name = "GetResumeUploadIdentifier"), WebInvoke(Method = "POST",
              UriTemplate = "GetResumeUploadIdentifier?relativePath={relativePath}", ResponseFormat = WebMessageFormat.Json)]
        string GetResumeUploadIdentifier(string relativePath);

        [OperationContract(Name = "GetResumeUploadIdentifierOptions"), WebInvoke(Method = "OPTIONS",
              UriTemplate = "GetResumeUploadIdentifier?relativePath={relativePath}", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string GetResumeUploadIdentifierOptions(string relativePath);

        /// <summary>
        /// Both query variables are strings, so they are bound without any type conversion.
        /// </summary>
        [OperationContract(Name = "GetMetaData"), WebInvoke(Method = "POST",
              UriTemplate = "GetMetaData?relativePath={relativePath}&hashcode={hashcode}", ResponseFormat = WebMessageFormat.Json)]
        List<FileData> GetMetaData(string relativePath, string hashcode);

        [OperationContract(Name = "GetMetaDataOptions"), WebInvoke(Method = "OPTIONS",
              UriTemplate = "GetMetaData?relativePath={relativePath}&hashcode={hashcode}", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        List<FileData> GetMetaDataOptions(string relativePath, string hashcode);

        /// <summary>
        /// The two string pieces join into one template. The long arguments are parsed from query
        /// text, so a non-numeric sliceStart, sliceSize, totalSize or modifiedTicks fails before
        /// the operation runs. The Stream is the last parameter and is not named in the template,
        /// so it receives the whole raw request body; WCF allows a Stream body only when every
        /// other parameter comes from the URI.
        /// </summary>
        [OperationContract(Name = "UploadSlice"), WebInvoke(Method = "POST",
              UriTemplate = "UploadSlice?uploadIden={uploadIden}&relativePath={relativePath}&sliceStart={sliceStart}&sliceSize={sliceSize}"
              + "&totalSize={totalSize}&fileHash={fileHash}&modifiedTicks={modifiedTicks}&extraParams={extraParams}",
              ResponseFormat = WebMessageFormat.Json)]
        List<FileData> UploadSlice(string uploadIden, string relativePath, long sliceStart, long sliceSize,
          long totalSize, string fileHash, long modifiedTicks, string extraParams, Stream stream);

        /// <summary>
        /// Repeats the full signature, Stream included, because it shares the UploadSlice template
        /// and must bind the same query variables.
        /// </summary>
        [OperationContract(Name = "UploadSliceOptions"), WebInvoke(Method = "OPTIONS",
              UriTemplate = "UploadSlice?uploadIden={uploadIden}&relativePath={relativePath}&sliceStart={sliceStart}&sliceSize={sliceSize}"
              + "&totalSize={totalSize}&fileHash={fileHash}&modifiedTicks={modifiedTicks}&extraParams={extraParams}",
              ResponseFormat = WebMessageFormat.Json)]
        List<FileData> UploadSliceOptions(string uploadIden, string relativePath, long sliceStart, long sliceSize,
           long totalSize, string fileHash, long modifiedTicks, string extraParams, Stream stream);

        /// <summary>
        /// Same uploadIden and relativePath names as UploadSlice, bound from the query.
        /// </summary>
        [OperationContract(Name = "GetUploadStatus"), WebInvoke(Method = "POST",
            UriTemplate = "GetUploadStatus?uploadIden={uploadIden}&relativePath={relativePath}", ResponseFormat = WebMessageFormat.Json)]
        List<FileData> GetUploadStatus(string uploadIden, string relativePath);

        [OperationContract(Name = "GetUploadStatusOptions"), WebInvoke(Method = "OPTIONS",
            UriTemplate = "GetUploadStatus?uploadIden={uploadIden}&relativePath={relativePath}", ResponseFormat = WebMessageFormat.Json)]
        List<FileData> GetUploadStatusOptions(string uploadIden, string relativePath);

        /// <summary>
        /// The trailing "&amp;" of the first piece joins "tags={tags}" to "read={read}". Without it
        /// the two would run together into one malformed query part. blockWidth is parsed as a
        /// long; the Stream again takes the request body.
        /// </summary>
        [OperationContract(Name = "ImportLayer"), WebInvoke(Method = "POST",
            UriTemplate = "ImportLayer?relativePath={relativePath}&layerName={layerName}&description={description}&tags={tags}&"
            + "read={read}&write={write}&fileType={fileType}&blockWidth={blockWidth}&dataFolderId={dataFolderId}",
            ResponseFormat = WebMessageFormat.Json)]
        List<FileData> ImportLayer(string relativePath, string layerName,
            string description, string tags, string read, string write, string fileType, long blockWidth, string dataFolderId, Stream stream);

        [OperationContract(Name = "ImportLayerOptions"), WebInvoke(Method = "OPTIONS",
            UriTemplate = "ImportLayer?relativePath={relativePath}&layerName={layerName}&description={description}&tags={tags}&"
            + "read={read}&write={write}&fileType={fileType}&blockWidth={blockWidth}&dataFolderId={dataFolderId}",
            ResponseFormat = WebMessageFormat.Json)]
        List<FileData> ImportLayerOptions(string relativePath, string layerName,
        string description, string tags, string read, string write, string fileType, long blockWidth, string dataFolderId, Stream stream);

        /// <summary>
        /// layerId is the only query variable on this path.
        /// </summary>
        [OperationContract(Name = "GetUserPermissionsForLayer"), WebInvoke(Method = "POST",
            UriTemplate = "GetUserPermissionsForLayer?layerId={layerId}",
            ResponseFormat = WebMessageFormat.Json)]
        UserPermissionsForLayer GetUserPermissionsForLayer(string layerId);

        [OperationContract(Name = "GetUserPermissionsForLayerOptions"), WebInvoke(Method = "OPTIONS",
            UriTemplate = "GetUserPermissionsForLayer?layerId={layerId}",
            ResponseFormat = WebMessageFormat.Json)]
        UserPermissionsForLayer GetUserPermissionsForLayerOptions(string layerId);

        /// <summary>
        /// No query variables; the POST carries no bound arguments.
        /// </summary>
        [OperationContract(Name = "GetStorageStatus"), WebInvoke(Method = "POST",
            UriTemplate = "GetStorageStatus",
            ResponseFormat = WebMessageFormat.Json)]
        StorageStatus GetStorageStatus();

        [OperationContract(Name = "GetStorageStatusOptions"), WebInvoke(Method = "OPTIONS",
            UriTemplate = "GetStorageStatus",
            ResponseFormat = WebMessageFormat.Json)]
        StorageStatus GetStorageStatusOptions();
    }
}
