// Stand-in for the Azure storage client 1.x (Microsoft.WindowsAzure, Microsoft.WindowsAzure.StorageClient),
// which NuGet does not serve here: only the members that OfCloud.cs calls, handing the work on to
// Azure.Storage.Blobs with a shared-key credential. The blob endpoint is https://ACCOUNT.blob.core.windows.net
// (http when useHttps is false); when OFCLOUD_BLOB_ENDPOINT is set, it is that value followed by /ACCOUNT.
namespace Microsoft.WindowsAzure
{
    using System;
    using Azure.Storage;
    using Microsoft.WindowsAzure.StorageClient;

    public class StorageCredentialsAccountAndKey
    {
        internal StorageSharedKeyCredential m_credential;

        public StorageCredentialsAccountAndKey(string accountName, string key)
        {
            m_credential = new StorageSharedKeyCredential(accountName, key);
        }
    }

    public class CloudStorageAccount
    {
        StorageSharedKeyCredential m_credential;
        Uri m_blobEndpoint;

        public CloudStorageAccount(StorageCredentialsAccountAndKey storageCredentials, bool useHttps)
        {
            m_credential = storageCredentials.m_credential;

            string accountName = m_credential.AccountName;
            string endpoint = Environment.GetEnvironmentVariable("OFCLOUD_BLOB_ENDPOINT");
            if (string.IsNullOrEmpty(endpoint))
            {
                endpoint = string.Format("{0}://{1}.blob.core.windows.net", useHttps ? "https" : "http", accountName);
            }
            else
            {
                endpoint = endpoint + "/" + accountName;
            }

            m_blobEndpoint = new Uri(endpoint);
        }

        public CloudBlobClient CreateCloudBlobClient()
        {
            return new CloudBlobClient(m_blobEndpoint, m_credential);
        }
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using Azure.Storage;
    using Azure.Storage.Blobs;
    using Azure.Storage.Blobs.Models;

    public class CloudBlobClient
    {
        Uri m_endpoint;
        StorageSharedKeyCredential m_credential;

        internal CloudBlobClient(Uri endpoint, StorageSharedKeyCredential credential)
        {
            m_endpoint = endpoint;
            m_credential = credential;
        }

        public int ParallelOperationThreadCount { get; set; }

        public TimeSpan Timeout { get; set; }

        public CloudBlobContainer GetContainerReference(string containerAddress)
        {
            var options = new BlobClientOptions();
            options.Retry.NetworkTimeout = Timeout;

            var transferOptions = new StorageTransferOptions();
            transferOptions.MaximumConcurrency = ParallelOperationThreadCount;

            var service = new BlobServiceClient(m_endpoint, m_credential, options);

            return new CloudBlobContainer(service.GetBlobContainerClient(containerAddress), transferOptions);
        }
    }

    public class CloudBlobContainer
    {
        BlobContainerClient m_container;
        StorageTransferOptions m_transferOptions;

        internal CloudBlobContainer(BlobContainerClient container, StorageTransferOptions transferOptions)
        {
            m_container = container;
            m_transferOptions = transferOptions;
        }

        public string Name
        {
            get { return m_container.Name; }
        }

        public void CreateIfNotExist()
        {
            m_container.CreateIfNotExists();
        }

        public BlobContainerPermissions GetPermissions()
        {
            var permissions = new BlobContainerPermissions();
            permissions.PublicAccess = (BlobContainerPublicAccessType)m_container.GetAccessPolicy().Value.BlobPublicAccess;

            return permissions;
        }

        public void SetPermissions(BlobContainerPermissions permissions)
        {
            m_container.SetAccessPolicy((PublicAccessType)permissions.PublicAccess);
        }

        public CloudBlob GetBlobReference(string blobAddress)
        {
            return new CloudBlob(m_container.GetBlobClient(blobAddress), m_transferOptions);
        }
    }

    public class BlobContainerPermissions
    {
        public BlobContainerPublicAccessType PublicAccess { get; set; }
    }

    // In the order of Azure.Storage.Blobs.Models.PublicAccessType, to and from which it is cast.
    public enum BlobContainerPublicAccessType
    {
        Off,
        Container,
        Blob
    }

    public class BlobProperties
    {
        public string ContentType { get; set; }
    }

    public class CloudBlob
    {
        BlobClient m_blob;
        StorageTransferOptions m_transferOptions;

        internal CloudBlob(BlobClient blob, StorageTransferOptions transferOptions)
        {
            m_blob = blob;
            m_transferOptions = transferOptions;
            Metadata = new NameValueCollection();
            Properties = new BlobProperties();
        }

        public NameValueCollection Metadata { get; private set; }

        public BlobProperties Properties { get; private set; }

        public Uri Uri
        {
            get { return m_blob.Uri; }
        }

        Dictionary<string, string> getMetadata()
        {
            var metadata = new Dictionary<string, string>();
            foreach (string key in Metadata)
            {
                metadata[key] = Metadata[key];
            }

            return metadata;
        }

        public void FetchAttributes()
        {
            var properties = m_blob.GetProperties().Value;

            Properties.ContentType = properties.ContentType;
            Metadata.Clear();
            foreach (var pair in properties.Metadata)
            {
                Metadata.Add(pair.Key, pair.Value);
            }
        }

        public void SetMetadata()
        {
            m_blob.SetMetadata(getMetadata());
        }

        public void UploadFromStream(Stream source)
        {
            var options = new BlobUploadOptions();
            options.HttpHeaders = new BlobHttpHeaders { ContentType = Properties.ContentType };
            options.Metadata = getMetadata();
            options.TransferOptions = m_transferOptions;

            m_blob.Upload(source, options);
        }

        public void DownloadToFile(string fileName)
        {
            m_blob.DownloadTo(fileName, null, m_transferOptions);
        }

        public void Delete()
        {
            m_blob.Delete();
        }

        public void DeleteIfExists()
        {
            m_blob.DeleteIfExists();
        }
    }
}
