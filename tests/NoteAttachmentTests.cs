/*
 * Exercises the note side: each test gets a fresh organization holding a configuration and a note
 * with a 2 KB PDF. Create runs the upload steps with the note as its own post-image. The tests
 * check the stored blob and the shortcut that replaces the note's file, and that the blob can be
 * deleted using only the stored record.
 */
using FakeXrmEasy.Abstractions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Renlavan.AddOn.AttachmentManager.Common;
using System;
using Xunit;

namespace Renlavan.AddOn.AttachmentRelocator.Tests
{
    public class NoteAttachmentTests
    {
        private readonly IXrmFakedContext _organization = Host.Organization();
        private readonly Entity _configuration = Host.Configuration();
        private readonly Entity _note = Host.Note();

        public NoteAttachmentTests()
        {
            _organization.Initialize(new[] { _configuration, _note });
        }

        // The create branch of NoteAttachmentManager.Execute, with the note as its post-image.
        private void Create()
        {
            var service = _organization.GetOrganizationService();
            var tracer = _organization.GetTracingService();
            var setting = Utility.SetConfigValues(Utility.RetrieveConfiguration(service, tracer));
            // The note's id text becomes Attachment.Id and so the middle segment of the blob path;
            // AttachShortcutFileNote parses it back to a Guid.
            var annotation = Helper.GetAnnotationValues(_note.Id.ToString(), _note);
            // report.pdf is in the listed types and 2048 bytes reaches the 1 KB minimum, so the
            // rules must pass here.
            Assert.True(Utility.ValidateSyncRules(tracer, setting, annotation));
            var storedFileInformation = new BlobManager(setting.AzureAccountName, setting.AzureAccountKey).UploadBlob(setting.AzureBlobName, setting.NoteFolderName, Utility.annotation, annotation);
            Helper.AttachShortcutFileNote(service, annotation.Id, annotation.FileName, storedFileInformation);
        }

        private Entity Stored()
        {
            return _organization.GetOrganizationService().Retrieve("annotation", _note.Id, new ColumnSet(true));
        }

        [Fact]
        public void A_note_with_a_file_moves_it_to_blob_storage()
        {
            Create();

            var blob = Host.Container(_configuration).GetBlobClient($"note/{_note.Id}/report.pdf");
            Assert.Equal(Convert.FromBase64String(_note.GetAttributeValue<string>("documentbody")), blob.DownloadContent().Value.Content.ToArray());
            // The file itself is replaced by a Base64 shortcut pointing at the blob's URL.
            Assert.Equal(Host.Shortcut(blob.Uri.ToString()), Stored().GetAttributeValue<string>("documentbody"));
            Assert.Equal("report.pdf", Stored().GetAttributeValue<string>("filename"));
        }

        [Fact]
        public void A_deleted_note_deletes_its_blob()
        {
            Create();
            var blob = Host.Container(_configuration).GetBlobClient($"note/{_note.Id}/report.pdf");
            Assert.True(blob.Exists().Value);

            // The post-operation step reads the pre-image that the pre-operation step shared.
            var setting = Utility.SetConfigValues(_configuration);
            // After Create the stored documentbody is the shortcut, but the id and the kept file
            // name still rebuild note/{id}/report.pdf, so the delete reaches the uploaded blob.
            new BlobManager(setting.AzureAccountName, setting.AzureAccountKey).DeleteBlob(setting.AzureBlobName, setting.NoteFolderName, Helper.GetAnnotationValues(_note.Id.ToString(), Stored()));

            Assert.False(blob.Exists().Value);
        }
    }
}
