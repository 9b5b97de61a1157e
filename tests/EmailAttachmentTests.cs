/*
 * Exercises the email side against an in-memory organization and the storage emulator, with a
 * fresh organization, configuration container, sent email and two attachments for each test. Send
 * drives the shared Helper, Utility and BlobManager calls. The tests check the blob, its metadata,
 * the rewritten attachment records and the email's restored state, then delete the blob using the
 * text a pre-operation step shares.
 */
using FakeXrmEasy.Abstractions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Renlavan.AddOn.AttachmentManager.Common;
using System;
using Xunit;

namespace Renlavan.AddOn.AttachmentRelocator.Tests
{
    public class EmailAttachmentTests
    {
        private readonly IXrmFakedContext _organization = Host.Organization();
        private readonly Entity _configuration = Host.Configuration();
        private readonly Entity _email = Host.Email();
        private readonly Entity _report;
        private readonly Entity _notes;

        public EmailAttachmentTests()
        {
            // The colon in this name matters for deletion: the shared text is "{id}:{filename}",
            // and only its first colon separates the two parts.
            _report = Host.Attachment(_email, "minutes 10:30.pdf");
            // A .txt file fails the pdf;docx rule, so this record is left as it was.
            _notes = Host.Attachment(_email, "notes.txt");
            _organization.Initialize(new[] { _configuration, _email, _report, _notes });
        }

        // The upload branch of EmailAttachmentManager.Execute, for the email sent with statuscode 3.
        private void Send()
        {
            var service = _organization.GetOrganizationService();
            var tracer = _organization.GetTracingService();
            var setting = Utility.SetConfigValues(Utility.RetrieveConfiguration(service, tracer));
            var blobManager = new BlobManager(setting.AzureAccountName, setting.AzureAccountKey);
            // The email is set to state 0, status 1 once, just before the first passing attachment
            // is uploaded. It is set back to 1 and 3 after the loop only if that happened, so with
            // no passing attachment its state is never touched.
            bool reopened = false;
            foreach (var attachment in Helper.GetEmailAttachments(service, tracer, setting.ProcessEmailsWithoutRegarding, _email.Id))
            {
                if (!Utility.ValidateSyncRules(tracer, setting, attachment))
                    continue;
                if (!reopened)
                {
                    Helper.ChangeEmailState(service, _email.Id, 0, 1);
                    reopened = true;
                }
                var storedFileInformation = blobManager.UploadBlob(setting.AzureBlobName, setting.EmailFolderName, Utility.email, attachment);
                Helper.AttachShortcutFile(service, attachment.ActivityAttachmentId, attachment.FileName, storedFileInformation);
            }
            if (reopened)
                Helper.ChangeEmailState(service, _email.Id, 1, 3);
        }

        private Entity Stored(Entity attachment)
        {
            return _organization.GetOrganizationService().Retrieve(attachment.LogicalName, attachment.Id, new ColumnSet(true));
        }

        [Fact]
        public void A_sent_email_moves_its_passing_attachment_to_blob_storage()
        {
            Send();

            // The blob name is {folder}/{attachment id}/{file name}, inside this test's own
            // container.
            var blob = Host.Container(_configuration).GetBlobClient($"email/{_report.Id}/minutes 10:30.pdf");
            Assert.Equal(Convert.FromBase64String(_report.GetAttributeValue<string>("body")), blob.DownloadContent().Value.Content.ToArray());
            Assert.Equal("email", blob.GetProperties().Value.Metadata["entity"]);
            // The body is now the Base64 shortcut to the blob's URL, while the file name is kept
            // so that deletion can rebuild the blob name.
            Assert.Equal(Host.Shortcut(blob.Uri.ToString()), Stored(_report).GetAttributeValue<string>("body"));
            Assert.Equal("minutes 10:30.pdf", Stored(_report).GetAttributeValue<string>("filename"));
            Assert.Equal(_notes.GetAttributeValue<string>("body"), Stored(_notes).GetAttributeValue<string>("body"));
            Assert.Equal(1, Stored(_email).GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(3, Stored(_email).GetAttributeValue<OptionSetValue>("statuscode").Value);
        }

        [Fact]
        public void An_email_without_regarding_record_has_nothing_to_upload()
        {
            var service = _organization.GetOrganizationService();
            // Because false is passed for such emails, GetEmailAttachments returns an empty list
            // without querying the attachments.
            service.Update(new Entity("email", _email.Id) { ["regardingobjectid"] = null });

            Assert.Empty(Helper.GetEmailAttachments(service, _organization.GetTracingService(), false, _email.Id));
        }

        [Fact]
        public void A_deleted_attachment_deletes_its_blob()
        {
            Send();
            var blob = Host.Container(_configuration).GetBlobClient($"email/{_report.Id}/minutes 10:30.pdf");
            Assert.True(blob.Exists().Value);

            // The pre-operation step's shared text, split in the post-operation step.
            var preImage = Helper.RetrieveEmailAttachmentForDeletion(_organization.GetOrganizationService(), _organization.GetTracingService(), _report.Id);
            var setting = Utility.SetConfigValues(_configuration);
            // Splitting at most once on ':' yields the Guid, which has no colon, and "minutes
            // 10:30.pdf" whole; an unlimited Split would cut the file name in two.
            new BlobManager(setting.AzureAccountName, setting.AzureAccountKey).DeleteBlob(setting.AzureBlobName, setting.EmailFolderName,
                new Attachment { Id = preImage.Split(new[] { ':' }, 2)[0], FileName = preImage.Split(new[] { ':' }, 2)[1] });

            Assert.False(blob.Exists().Value);
        }
    }
}
