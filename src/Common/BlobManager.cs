using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using System;
using System.Collections.Generic;
using System.IO;
namespace Renlavan.AddOn.AttachmentManager.Common
{
    /// <summary>
    /// Stores files in Azure Blob Storage under {folder}/{attachment id}/{file name}.
    /// </summary>
    public class BlobManager
    {
        // The storage emulator's account, reached through the development connection string.
        private const string DevelopmentAccountName = "devstoreaccount1";
        private readonly BlobServiceClient _client;

        public BlobManager(string accountName, string accountKey)
        {
            _client = accountName == DevelopmentAccountName
                ? new BlobServiceClient("UseDevelopmentStorage=true")
                : new BlobServiceClient(new Uri($"https://{accountName}.blob.core.windows.net"), new StorageSharedKeyCredential(accountName, accountKey));
        }

        /// <summary>
        /// Uploads the file, overwriting any blob of the same name, and returns the blob's URL.
        /// </summary>
        public string UploadBlob(string containerName, string folderName, string entityName, Attachment attachment)
        {
            var _container = _client.GetBlobContainerClient(containerName);
            _container.CreateIfNotExists();
            var _blob = _container.GetBlobClient(BlobName(folderName, attachment));
            using (var _content = new MemoryStream(Convert.FromBase64String(attachment.DocumentBody)))
            {
                _blob.Upload(_content, new BlobUploadOptions { Metadata = new Dictionary<string, string> { { "entity", entityName } } });
            }
            return _blob.Uri.ToString();
        }

        public void DeleteBlob(string containerName, string folderName, Attachment attachment)
        {
            _client.GetBlobContainerClient(containerName).DeleteBlobIfExists(BlobName(folderName, attachment));
        }

        private static string BlobName(string folderName, Attachment attachment)
        {
            return $"{folderName}/{attachment.Id}/{attachment.FileName}";
        }
    }
}
